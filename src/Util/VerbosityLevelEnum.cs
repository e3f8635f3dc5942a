namespace ObnoRo.Util
{
	/// <summary>
	/// Ordered from least to most detailed; a message is shown when its level is not above the
	/// configured one.
	/// </summary>
	public enum VerbosityLevelEnum
	{
		Quiet,
		Normal,
		Verbose
	}
}
