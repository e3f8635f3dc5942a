namespace ObnoRo.Util
{
	/// <summary>
	/// Class that describes what action (if any) should be undertaken to synchronize
	/// state between remote and local.
	/// </summary>

	public class UpdateEntryActionInfo
	{
		/// <summary>
		/// When IsActionNeeded is false, ProgressMessage can still report why nothing was done.
		/// </summary>
		public bool IsActionNeeded { get; set; }
		public string ProgressMessage { get; set; }

		public UpdateEntryActionInfo(bool isActionNeeded, string progressMessage)
		{
			this.IsActionNeeded = isActionNeeded;
			this.ProgressMessage = progressMessage;
		}
	}
}
