/*
 * Builds hosting URLs. A file is fetched under its remote name with its SHA-1 appended, as in
 * Hosting/prod/a.dll.abc, and a directory is fetched as a .zip named after it.
 */
namespace ObnoRo.Util
{
	public class UpdateEntryUtil
	{
		public static string GetFileDownloadURL(string projectDir, IFileUpdateEntry entry)
		{
			return UpdaterLinks.Hosting + "/" + projectDir + "/" + entry.FtpFileName + "." + entry.Sha1;
		}

		public static string GetFileDownloadURL(string projectDir, DirectoryUpdateEntry entry)
		{
			return UpdaterLinks.Hosting + "/" + projectDir + "/" + entry.DirectoryName + ".zip";
		}
	}
}
