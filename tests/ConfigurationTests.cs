using ObnoRo.TA;
using ObnoRo.Util;
using Xunit;

namespace ObnoRo.Tests
{
	public class ConfigurationTests
	{
		[Fact]
		public void AlternativeHostingMovesTheHostingAndBackToDefault()
		{
			// The alternative base replaces the hosting, and the links built on it follow.
			AlternativeHosting.SetAlternativeHosting("http://127.0.0.1:8123/mirror");
			Assert.Equal("http://127.0.0.1:8123/mirror", UpdaterLinks.Hosting);
			Assert.Equal("http://127.0.0.1:8123/mirror/products.json", UpdaterLinks.ProductsFile);

			// Clearing returns the hosting and its links to the default.
			AlternativeHosting.ClearAlternativeHosting();
			Assert.Equal("https://files.vendor.example", UpdaterLinks.Hosting);
			Assert.Equal("https://files.vendor.example/products.json", UpdaterLinks.ProductsFile);
		}

		[Fact]
		public void ClearDeletesGlobalAndProductSettingsAndSaysSo()
		{
			var product = LicenceOperations.FindProductByCode("PLOcalc_basic");
			Configuration.Configuration.WriteGlobal("OpenInstallationDirOnClose", "False");
			// InstallPage names the product's store itself; clear reaches it through CreateForProduct.
			new Configuration.Configuration($"ObnoRo_{product.Code}", product.DefaultDirectory).InstallDirectory = "/opt/plocalc";
			Assert.Equal("/opt/plocalc", Configuration.Configuration.CreateForProduct(product).InstallDirectory);

			// DeleteAllGlobal returns true only when it removed something, so a second call gives
			// false.
			Assert.True(Configuration.Configuration.DeleteAllGlobal());
			Assert.Null(Configuration.Configuration.ReadGlobal("OpenInstallationDirOnClose", null));
			Assert.False(Configuration.Configuration.DeleteAllGlobal());

			var configuration = Configuration.Configuration.CreateForProduct(product);
			Assert.True(configuration.DeleteAll());
			// Once its stored value is deleted, the install directory falls back to the product
			// default.
			Assert.Equal(product.DefaultDirectory, configuration.InstallDirectory);
			Assert.False(configuration.DeleteAll());
		}
	}
}
