/*
 * Writes progress messages into a WPF text box on the dispatcher thread, and drops any message
 * whose verbosity exceeds the configured level. An overwrite message replaces the last non-blank
 * line instead of adding a new one, so repeated progress updates stay on one line. The scroll view
 * jumps to the end after each write.
 */
using ObnoRo.Configuration;
using ObnoRo.Util;
using System;
using System.Windows.Controls;
using System.Windows.Threading;

namespace ObnoRo.Pages
{
	public class Logger
	{
		private Dispatcher Dispatcher;
		private ScrollViewer LogScroll;
		private TextBox LogBlock;

		public Logger(Dispatcher dispatcher, ScrollViewer scrollView, TextBox textBox)
		{
			Dispatcher = dispatcher;
			LogScroll = scrollView;
			LogBlock = textBox;
		}

		public void Log(ProgressUpdateMessage msg, VerbosityLevelEnum verbosity)
		{
			// The enum is compared by its underlying value, so a message passes only when its
			// level is at most LocalConfiguration.VerbosityLevel.
			if (verbosity > LocalConfiguration.VerbosityLevel) return;

			this.Invoke(
			(() =>
			{
				var text = LogBlock.Text;
				var message = msg.Msg;

				if (msg.IsOverwrite)
				{
					// Find last newline
					var lastNewlineIndex = text.TrimEnd().LastIndexOf(
						Environment.NewLine, StringComparison.Ordinal);

					if (lastNewlineIndex == -1)
					{
						// Overwrite the whole box
						text = message + Environment.NewLine;
					}
					else
					{
						// Overwrite the last line
						text = text.Remove(lastNewlineIndex)
							   + Environment.NewLine + message + Environment.NewLine;
					}
				}
				else
				{
					// Append to the box
					text = text + message + Environment.NewLine;
				}
				LogBlock.Text = text;
				LogScroll.ScrollToEnd();
			}));
		}

		private void Invoke(Action action)
		{
			// Dispatcher.Invoke blocks the caller until the UI thread has run the action.
			Dispatcher.Invoke(action);
		}
	}
}
