namespace ObnoRo.Util
{
	/// <summary>
	/// Hands one progress message with its verbosity level to each listener.
	/// </summary>
	public delegate void UpdageProgressDelegate(ProgressUpdateMessage msg, VerbosityLevelEnum verbosity);
}
