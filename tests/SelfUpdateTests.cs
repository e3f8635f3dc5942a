using ObnoRo.VersionManager;
using Xunit;

namespace ObnoRo.Tests
{
	public class SelfUpdateTests
	{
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
				Assert.True(CheckAgainst(hosting, "99.0.0").ShouldUpdate);
				Assert.False(CheckAgainst(hosting, "0.9").ShouldUpdate);
			}
		}

		[Fact]
		public void ManifestWithoutTheUpdaterIsRefused()
		{
			using (var hosting = new TestHosting())
			{
				hosting.Put("Updater/files.txt", hosting.PutFile("Updater", "ObnoRo.exe.version", "99.0.0") + "\n");
				Assert.Throws<InternalUpdaterException>(() => new SelfUpdateHandler().CheckForNewUpdaterVersion());
			}
		}
	}
}
