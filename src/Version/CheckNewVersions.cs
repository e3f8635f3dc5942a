/*
 * Decides whether the server lists a newer program for an installation directory. It identifies
 * the installed product, fetches the product directories to examine, and asks UpdateListUtil which
 * entries differ from the local files. It reports new versions only if an executable would change.
 * Outcomes come back as a CheckResult rather than an exception, except failures while identifying
 * the product, which happen before the try block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ObnoRo.Util;
using EltaNor.Util;
using ObnoRo.Configuration;
using ObnoRo.TA;
using ObnoRo.VersionManager;

namespace ObnoRo.Version
{
	internal class CheckNewVersions {
		public enum CheckResultEnum {
			NoNewVersions,
			NewVersionsAvailable,
			ErrorRetrievingInfo,
		}

		public class CheckResult {
			public CheckResultEnum Result { get; }
			public string Message { get; }

			public CheckResult(CheckResultEnum result, string message) {
				Result = result;
				Message = message;
			}
		}

		public static List<string> ListDirectories(Dictionary<string, List<string>> productsList, Product product)
		{
			// Progress messages are discarded; null signals that listing failed.
			if (ComplexUpdateHandler.TryListDirectories(productsList, product, out List<string> directories,
				(msg, verbosity) => { }))
				return directories;
			
			return null;
		}
		
		public static CheckResult CheckIfNewVersionAvailable(string path) {
			var paths = new InstallationPaths(Path.GetFullPath(path));

			var installedProduct = BasicProduct.InstalledProduct(paths);
			if (installedProduct == null) return new CheckResult(CheckResultEnum.ErrorRetrievingInfo, "Viewer is not in the installation directory.");

			var downloader = new Downloader();

			var updateList = new UpdateListUtil(paths, downloader);

			var actualProduct = LicenceOperations.FindProductByCode(installedProduct.Code);

			try {
				if (actualProduct != null) File.AppendAllText("debug_text.txt", "actualProduct: " + actualProduct + Environment.NewLine);

				var productDirectories = ListDirectories(ProductsUtil.GetProducts(downloader), actualProduct);

				if (productDirectories == null)
					return new CheckResult(CheckResultEnum.ErrorRetrievingInfo, "Error retrieving information about new versions. - listing content for download failed");

				var updates = updateList.ListUpdates(productDirectories);

				// Only file entries whose local name ends in ".exe" count: "Viewer.exe" does, but
				// "readme.txt" or a removed-file entry doesn't. The extension comparison is
				// case-sensitive.
				foreach (var entry in updates) {
					if (entry.UpdateEntry is FileUpdateEntry fue && Path.GetExtension(fue.LocalFileName) == ".exe") {
						return new CheckResult(CheckResultEnum.NewVersionsAvailable, "");
					}
				}
			} catch (DownloadFailedException) {
				// Download failures get a fixed message; any other exception passes its text
				// along.
				return new CheckResult(CheckResultEnum.ErrorRetrievingInfo, $"Downloading information about new versions has failed.");
			} catch (Exception ex) {
				return new CheckResult(CheckResultEnum.ErrorRetrievingInfo, "Unexpected problem. " + ex.Message);
			}
			return new CheckResult(CheckResultEnum.NoNewVersions, "");
		}
	}
}
