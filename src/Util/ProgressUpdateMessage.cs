/*
 * An immutable log line plus a flag that tells the logger to replace the previous line. A plain
 * string converts implicitly to an appending message, and Overwrite builds a replacing one.
 */
using System;

namespace ObnoRo.Util
{
	public class ProgressUpdateMessage
	{
		public string    Msg         { get; }
		public bool  IsOverwrite { get; }

		public ProgressUpdateMessage(string msg, bool overwrite)
		{
			this.Msg = msg;
			this.IsOverwrite = overwrite;
		}

		public static implicit operator ProgressUpdateMessage(String msg)
		{
			return new ProgressUpdateMessage(msg, false);
		}

		public static ProgressUpdateMessage Overwrite(String msg)
		{
			return new ProgressUpdateMessage(msg, true);
		}
	}
}
