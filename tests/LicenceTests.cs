using System;
using System.Collections.Generic;
using System.IO;
using ObnoRo.TA;
using ObnoRo.Util;
using ObnoRo.VersionManager;
using Xunit;

namespace ObnoRo.Tests
{
	public class LicenceTests
	{
		/// <summary>
		/// Discards progress messages.
		/// </summary>
		private static readonly UpdageProgressDelegate Ignore = (msg, verbosity) => { };

		private static bool TryList(string json, string code, out List<string> directories)
		{
			return ComplexUpdateHandler.TryListDirectories(ProductsJSONParser.Parse(json), LicenceOperations.FindProductByCode(code), out directories, Ignore);
		}

		[Fact]
		public void FreeProductListsItsDirectories()
		{
			Assert.True(TryList("{ \"TalrodexSOLVER_3_free\": [\"Free3\", \"Common\"] }", "TalrodexSOLVER_3_free", out var directories));
			Assert.Equal(new[] { "Free3", "Common" }, directories);
		}

		[Fact]
		public void VersionedProductNeedsItsVersionsEntry()
		{
			// Without a "_VERSIONS" key, a versioned product lists nothing and gives false.
			Assert.False(TryList("{ \"TalrodexSOLVER3-pro_2026-01-01\": [\"Pro3\"] }", "TalrodexSOLVER3-pro", out var directories));
			Assert.Null(directories);
		}

		[Fact]
		public void UnlicensedVersionedProductListsNothing()
		{
			// The licensing stand-in refuses every licence, so no version is open to download.
			List<string> directories = null;
			// The refusal comes out of TryListDirectories as an exception, and directories stays
			// null.
			Assert.ThrowsAny<Exception>(() => TryList(
				"{ \"TalrodexSOLVER3-pro_VERSIONS\": [\"2026-01-01\"], \"TalrodexSOLVER3-pro_2026-01-01\": [\"Pro3\"] }",
				"TalrodexSOLVER3-pro", out directories));
			Assert.Null(directories);
			Assert.False(LicenceOperations.IsProductRegistered(LicenceOperations.FindProductByCode("TalrodexSOLVER3-pro"), out _, out _));
		}

		[Fact]
		public void InstallationIsRecognisedByItsProductDetailsFile()
		{
			string directory = TestEnvironment.NewDirectory();
			Assert.Null(LicenceOperations.GetLocalProductBasedOnTurboActivate(directory));

			var edge = LicenceOperations.FindProductByCode("TalrodexSOLVER3-edge");
			// The product is recognised by a TurboActivate.dat holding its stored bytes, and the
			// same instance is returned.
			File.WriteAllBytes(Path.Combine(directory, "TurboActivate.dat"), edge.TurboActivate);
			Assert.Same(edge, LicenceOperations.GetLocalProductBasedOnTurboActivate(directory));
		}
	}
}
