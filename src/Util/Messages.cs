/*
 * Holds the user-facing text for a failure to extract update files.
 */
namespace ObnoRo.Util
{
	public class Messages
	{
		public static readonly string ExtractFailureMessage = "Problem with extracting update files. Most likely the download link is broken. Please try again later and report it if the problem persists.";
	}
}
