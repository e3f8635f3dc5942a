using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using ObnoRo.TA;
using ObnoRo.Util;
using ObnoRo.Version;
using ObnoRo.VersionManager;
using Xunit;

namespace ObnoRo.Tests
{
	public class InstallTests
	{
		[Fact]
		public void ListUpdatesChoosesWhatToDoForEachEntryKind()
		{
			using (var hosting = new TestHosting())
			{
				string directory = TestEnvironment.NewDirectory();
				var paths = new InstallationPaths(directory);
				// ComplexUpdateHandler makes the sync folder, which keeps the hash cache, before listing.
				Directory.CreateDirectory(paths.SyncDirectory);
				void Local(string name, string content) => File.WriteAllText(Path.Combine(directory, name), content);
				Local("resized.txt", "short");
				// changed.txt is as long as its hosted "v2 text", so only the hash tells them
				// apart.
				Local("changed.txt", "v1 text");
				Local("same.txt", "same text");
				Local("kept.txt", "user edits");
				Local("present.txt", "v1 text");
				Local("old.txt", "obsolete");
				Directory.CreateDirectory(Path.Combine(directory, "Existing"));

				// Entries whose local state already fits drop out of the list: same.txt, kept.txt
				// under keep_old, absent.txt, Existing and gone.txt. The comment line is skipped
				// as well.
				hosting.Put("Free3/files.txt", string.Join("\n",
					hosting.PutFile("Free3", "missing.txt", "new file"),
					hosting.PutFile("Free3", "resized.txt", "a longer text"),
					hosting.PutFile("Free3", "changed.txt", "v2 text"),
					hosting.PutFile("Free3", "same.txt", "same text"),
					hosting.PutFile("Free3", "kept.txt", "shipped", "keep_old"),
					hosting.PutFile("Free3", "fresh.txt", "shipped", "keep_old"),
					hosting.PutFile("Free3", "present.txt", "v2 text", "update_only_if_present"),
					hosting.PutFile("Free3", "absent.txt", "v2 text", "update_only_if_present"),
					"# a comment",
					"dir Data",
					"dir Existing",
					"remove old.txt",
					"remove gone.txt"));

				var updates = new UpdateListUtil(paths, new Downloader())
					.ListUpdates(new List<string> { "Free3" });

				Assert.All(updates, u => Assert.Equal("Free3", u.ProductDirectory));
				// The expected entries keep the order of files.txt.
				Assert.Equal(new[] {
					"Download file missing.txt",
					"Download file resized.txt",
					"Download file changed.txt",
					"Download file (but keep old) fresh.txt",
					"Update file only if older version is already present present.txt",
					"Download directory Data",
					"Remove file old.txt" }, updates.Select(u => u.UpdateEntry.ToString()));
			}
		}

		/// <summary>
		/// The archive is disposed before ToArray, because ZipArchive writes the zip's central
		/// directory on disposal.
		/// </summary>
		private static byte[] Zip(params string[] entryNames)
		{
			using (var stream = new MemoryStream())
			{
				using (var archive = new ZipArchive(stream, ZipArchiveMode.Create))
					foreach (var name in entryNames)
						using (var writer = new StreamWriter(archive.CreateEntry(name).Open()))
							writer.Write("content of " + name);
				return stream.ToArray();
			}
		}

		[Fact]
		public void DirectoryZipIsDownloadedAndUnpacked()
		{
			using (var hosting = new TestHosting())
			{
				hosting.Put("Free3/Data.zip", Zip("Ranges/a.txt", "b.txt"));
				string directory = TestEnvironment.NewDirectory();
				string zip = Path.Combine(directory, "Data.zip");

				// A directory entry is fetched as a zip named after it, here Free3/Data.zip.
				new Downloader().DownloadFile(UpdateEntryUtil.GetFileDownloadURL("Free3", new DirectoryUpdateEntry("Data")), zip, "Data");
				new ZipAarchiveExtractor().Extract(zip, Path.Combine(directory, "Data"));

				Assert.Equal("content of Ranges/a.txt", File.ReadAllText(Path.Combine(directory, "Data", "Ranges", "a.txt")));
				Assert.Equal("content of b.txt", File.ReadAllText(Path.Combine(directory, "Data", "b.txt")));
			}
		}

		[Fact]
		public void ExtractorRefusesAnEntryOutsideItsTarget()
		{
			string directory = TestEnvironment.NewDirectory();
			string zip = Path.Combine(directory, "evil.zip");
			// The "../" entry would land beside the target folder.
			File.WriteAllBytes(zip, Zip("../escaped.txt"));

			var error = Assert.Throws<Exception>(() => new ZipAarchiveExtractor().Extract(zip, Path.Combine(directory, "Data")));
			Assert.Equal(Messages.ExtractFailureMessage, error.Message);
			// The refusal comes before anything is written outside the target.
			Assert.False(File.Exists(Path.Combine(directory, "escaped.txt")));
		}

		[Fact]
		public void PerformWithUnreachableHostingReportsTheDownloadFailure()
		{
			TestEnvironment.UseUnreachableHosting();
			var handler = new ComplexUpdateHandler(LicenceOperations.FindProductByCode("TalrodexSOLVER_3_free"), TestEnvironment.NewDirectory());
			var messages = new List<string>();
			handler.UpdateProgress += (msg, verbosity) => messages.Add(msg.Msg);

			handler.Perform();

			// The handler completes even when the download fails, and the error is the last
			// message it sends.
			Assert.True(handler.IsComplete);
			Assert.Equal("Error: Download failed. Most likely our server is down. Please try again later.", messages.Last());
		}
	}
}
