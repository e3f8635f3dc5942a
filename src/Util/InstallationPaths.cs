using System.IO;

namespace ObnoRo.Util
{
	/// <summary>
	/// The folders and files of one installation; the updater keeps its own data in SyncDirectory.
	/// </summary>
	public class InstallationPaths
	{
		public string InstallationDirectory { get; }
		public string SyncDirectory { get; }
		public string ProductFile { get; }

		public InstallationPaths(string installationDirectory)
		{
			InstallationDirectory = installationDirectory;
			SyncDirectory = Path.Combine(installationDirectory, "Sync");
			ProductFile = Path.Combine(SyncDirectory, "product.txt");
		}
	}
}
