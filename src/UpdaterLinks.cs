using ObnoRo.Util;

namespace ObnoRo
{
	/// <summary>
	/// Addresses on the hosting. They are read afresh on each use, so a change of the alternative
	/// hosting applies at once.
	/// </summary>
	public static class UpdaterLinks
	{
		public const string DefaultHosting = "https://files.vendor.example";

		public static string Hosting => GetHosting();

		public static string ProductsFile => Hosting + "/products.json";

		public static string GetHosting()
		{
			return AlternativeHosting.IsAlternativeHostingConfigured() ? AlternativeHosting.GetAlternativeHosting() : DefaultHosting;
		}
	}
}
