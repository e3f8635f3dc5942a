using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using ObnoRo.Util;
using ObnoRo.VersionManager;
using Xunit;

namespace ObnoRo.Tests
{
	public class SelfUpdateTests
	{
		/// <summary>
		/// Publishes a manifest with the updater and its version file, then runs the check.
		/// </summary>
		private static SelfUpdateHandler CheckAgainst(TestHosting hosting, string remoteVersion)
		{
			hosting.Put("Updater/files.txt", hosting.PutFile("Updater", "ObnoRo.exe", "updater binary") + "\n"
				+ hosting.PutFile("Updater", "ObnoRo.exe.version", remoteVersion) + "\n");
			var handler = new SelfUpdateHandler();
			handler.CheckForNewUpdaterVersion();
			return handler;
		}

		[Fact]
		public void OnlyANewerRemoteVersionAsksForAnUpdate()
		{
			using (var hosting = new TestHosting())
			{
				// The running updater's version is expected to lie between 0.9 and 99.0.0.
				Assert.True(CheckAgainst(hosting, "99.0.0").ShouldUpdate);
				Assert.False(CheckAgainst(hosting, "0.9").ShouldUpdate);
			}
		}

		[Fact]
		public void ManifestWithoutTheUpdaterIsRefused()
		{
			using (var hosting = new TestHosting())
			{
				// The manifest lacks ObnoRo.exe, so the check throws instead of deciding.
				hosting.Put("Updater/files.txt", hosting.PutFile("Updater", "ObnoRo.exe.version", "99.0.0") + "\n");
				Assert.Throws<InternalUpdaterException>(() => new SelfUpdateHandler().CheckForNewUpdaterVersion());
			}
		}

		[Fact]
		public async Task CancelEndsTheUpdaterDownloadDespiteRetries()
		{
			// The connection is accepted and never answered.
			var silent = new TcpListener(IPAddress.Loopback, 0);
			silent.Start();
			try
			{
				var downloader = new Downloader();
				string url = $"http://127.0.0.1:{((IPEndPoint)silent.LocalEndpoint).Port}/Updater/ObnoRo.exe";
				string file = Path.Combine(TestEnvironment.NewDirectory(), "ObnoRo.exe");
				// The retries that SelfUpdateHandler asks for.
				var download = Task.Run(() => downloader.DownloadFile(url, file, "Updater", 5, 500));
				// Cancel is only called once the connection exists, so it meets a download in
				// progress.
				using (await silent.AcceptTcpClientAsync())
				{
					downloader.Cancel();

					// Ending within 5 seconds shows that Cancel stops the retries too. The failure
					// surfaces as a DownloadFailedException.
					Assert.Same(download, await Task.WhenAny(download, Task.Delay(5000)));
					Assert.IsType<DownloadFailedException>(download.Exception.InnerException);
				}
			}
			finally
			{
				silent.Stop();
			}
		}
	}
}
