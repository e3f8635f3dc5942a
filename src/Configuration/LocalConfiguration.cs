using ObnoRo.Util;

namespace ObnoRo.Configuration
{
	public static class LocalConfiguration
	{
		/// <summary>
		/// Progress messages more detailed than this are not shown.
		/// </summary>
		public static VerbosityLevelEnum VerbosityLevel { get; set; } = VerbosityLevelEnum.Normal;
	}
}
