using System.IO;
using ObnoRo.TA;
using ObnoRo.Util;
using ObnoRo.Version;
using Xunit;
using static ObnoRo.Version.CheckNewVersions;

namespace ObnoRo.Tests
{
	public class CheckNewVersionTests
	{
		private const string FreeProduct = "TalrodexSOLVER_3_free";

		/// <summary>
		/// Lays out an installation of the free product: the sync folder, the product file, an exe
		/// with the given content and a readme. Returns the directory.
		/// </summary>
		private static string InstallFreeProduct(string exeContent)
		{
			string directory = TestEnvironment.NewDirectory();
			var paths = new InstallationPaths(directory);
			Directory.CreateDirectory(paths.SyncDirectory);
			File.WriteAllLines(paths.ProductFile, new[] { FreeProduct, "TalrodexSolver 3 Free", FreeProduct });
			File.WriteAllText(Path.Combine(directory, "TalrodexSolver.exe"), exeContent);
			File.WriteAllText(Path.Combine(directory, "readme.txt"), "old notes");
			return directory;
		}

		[Fact]
		public void ChangedExeIsNewAndUpToDateFolderIsNothing()
		{
			using (var hosting = new TestHosting())
			{
				// products.json sends the free product to the hosted folder Free3. Its files.txt
				// lists exe v2 and the new readme.
				hosting.Put("products.json", "{ \"" + FreeProduct + "\": [\"Free3\"] }");
				hosting.Put("Free3/files.txt", hosting.PutFile("Free3", "TalrodexSolver.exe", "exe v2") + "\n"
					+ hosting.PutFile("Free3", "readme.txt", "new notes") + "\n");

				// The local exe v1 does not match the hosted hash.
				var changed = CheckIfNewVersionAvailable(InstallFreeProduct("exe v1"));
				Assert.Equal(CheckResultEnum.NewVersionsAvailable, changed.Result);

				// Only an .exe counts: the changed readme alone is no new version.
				var upToDate = CheckIfNewVersionAvailable(InstallFreeProduct("exe v2"));
				Assert.Equal(CheckResultEnum.NoNewVersions, upToDate.Result);
			}
		}

		[Fact]
		public void MissingProductAndUnreachableHostingAreErrors()
		{
			// An empty directory has no product file, so the check gives an error result with this
			// message.
			var noProduct = CheckIfNewVersionAvailable(TestEnvironment.NewDirectory());
			Assert.Equal(CheckResultEnum.ErrorRetrievingInfo, noProduct.Result);
			Assert.Equal("Viewer is not in the installation directory.", noProduct.Message);

			// A valid installation with the hosting unreachable still ends in an error result, not
			// an exception.
			TestEnvironment.UseUnreachableHosting();
			var unreachable = CheckIfNewVersionAvailable(InstallFreeProduct("exe v1"));
			Assert.Equal(CheckResultEnum.ErrorRetrievingInfo, unreachable.Result);
		}

		[Fact]
		public void UnwritableWorkingFolderGivesAnErrorResult()
		{
			// The current directory belongs to the whole process, so it is restored in finally to
			// leave other tests unaffected.
			string previous = Directory.GetCurrentDirectory();
			string folder = TestEnvironment.NewDirectory();
			// A folder in the place of the debug file makes writing it fail.
			Directory.CreateDirectory(Path.Combine(folder, "debug_text.txt"));
			Directory.SetCurrentDirectory(folder);
			try
			{
				TestEnvironment.UseUnreachableHosting();
				// A debug file that cannot be written must still end in an error result rather
				// than an exception.
				var result = CheckIfNewVersionAvailable(InstallFreeProduct("exe v1"));
				Assert.Equal(CheckResultEnum.ErrorRetrievingInfo, result.Result);
			}
			finally
			{
				Directory.SetCurrentDirectory(previous);
			}
		}
	}
}
