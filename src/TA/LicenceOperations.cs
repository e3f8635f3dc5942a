/*
 * Defines the fixed catalogue of products the updater knows, each with its licensing data file
 * embedded as a resource, and answers licensing questions through the TurboActivate library. The
 * catalogue is built on the first request and cached. Lookups by code, or by matching a
 * directory's data files, scan it in order. Activation checks first load every embedded data file
 * into TurboActivate, once per process, and then ask about the product's GUID.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ObnoRo.Properties;
using ObnoRo.Util;

namespace ObnoRo.TA {
	class LicenceOperations
	{
		/// <summary>
		/// Set only after all data files load without error; a failure leaves it false, so the next
		/// call retries the whole set.
		/// </summary>
		static bool taActive = false;

		private static Product[] _allProducts;

		/// <summary>
		/// Builds a versioned product: "Pro" gives a name ending in "3 Pro", a download code ending
		/// in "-pro" and a purchase address ending in "pro", with one shared family and default
		/// directory.
		/// </summary>
		static Product CreateTalrodexSolver3Product(string versionName, string GUID, byte[] taDll) {
			return CreateProduct("TalrodexSolver 3 " + versionName, "TalrodexSOLVER3-" + versionName.ToLower(), "TalrodexSOLVER", GUID, @"C:\TalrodexSOLVER", taDll,
				ProductKindEnumFlag.HasVersionFeature, "https://store.vendor.example/products/" + versionName.ToLower());
		}
		
		/// <summary>
		/// Obsolete entries join the version key to the code with an underscore and have no
		/// purchase address.
		/// </summary>
		static Product CreateObsoleteTalrodexSolverProduct(string versionName,string versionKey, string GUID, byte[] taDll) {
			return CreateProduct("TalrodexSolver " + versionName, "TalrodexSOLVER_" + versionKey, "TalrodexSOLVER", GUID, @"C:\TalrodexSOLVER", taDll,
				ProductKindEnumFlag.ObsoleteProduct, null);
		}
		
		static Product CreateProduct(string humanReadableName, string donloadCode, string productFamily,
			string GUID, string defaultDirectory, byte[] turboActivate, ProductKindEnumFlag productKind, string purchaseURL)
		{
			return new Product(humanReadableName, donloadCode, productFamily) {
				GUID = GUID,
				DefaultDirectory = defaultDirectory,
				TurboActivate = turboActivate,
				ProductKind = productKind,
				PurchaseUrl = purchaseURL
			};
			
		}

		public static Product FindProductByCode(string code) {
			foreach (var product in ListAllProducts()) {
				if (product.Code == code) {
					return product;
				}
			}

			return null;
		}

		static void LoadTurboActivateFiles() {
			if (taActive) return;

			foreach (var i in new [] {
				Resources.TurboActivate_6plus,
				Resources.TurboActivate_PLObasic,
				Resources.TurboActivate_basic,
				Resources.TurboActivate_basic2,
				Resources.TurboActivate_basic3,
				Resources.TurboActivate_pro,
				Resources.TurboActivate_pro2,
				Resources.TurboActivate_pro3,
				Resources.TurboActivate_edge,
				Resources.TurboActivate_edge2,
				Resources.TurboActivate_edge3
			}) {
				// A nonzero return means the file wasn't accepted; the files after it are not
				// tried.
				if (TurboActivate.LoadTurboActivateDatFile(i) != 0)
				{
					throw new Exception("Couldn't load product definition");
				}
			}

			taActive = true;
		}

		public static Product GetLocalProductBasedOnTurboActivate(string directory) {
			var products = ListAllProducts().ToArray();

			// Compares whole file contents, not names, with each product's embedded data. The
			// first match, in file listing order and then catalogue order, wins. Products without
			// data, such as the free one, are skipped, and null means nothing matched.
			foreach (string file in Directory.GetFiles(directory, "TurboActivate*.dat")) {
				byte[] data = File.ReadAllBytes(file);

				foreach (var product in products)
				{
					if (product.TurboActivate == null)
						continue;
					
					if (ArrayUtil.ByteArraysEqual(product.TurboActivate, data)) {
						return product;
					}
				}
			}

			return null;
		}

		public static Product[] ListAllProducts() {

			// Built once and cached; every call returns the same array of ten products, and this
			// order is the order in which lookups scan them.
			if (_allProducts != null) return _allProducts;
			
			_allProducts =  new[] {
				// newly define supported products
				CreateTalrodexSolver3Product("Pro", "TURBOACTIVATE_GUID_PRO3",
					Properties.Resources.TurboActivate_pro3),
				CreateTalrodexSolver3Product("Edge", "TURBOACTIVATE_GUID_EDGE3",
					Properties.Resources.TurboActivate_edge3),

				// newly defined products that intent NOT to use turbactivate for restricting access
				CreateProduct("TalrodexSolver 3 Free", "TalrodexSOLVER_3_free", "TalrodexSOLVER_3_free", "", @"C:\TalrodexSOLVER_Free",
					null, ProductKindEnumFlag.None, ""),

				// obsolete products
				CreateObsoleteTalrodexSolverProduct("2 Basic", "basic2", "TURBOACTIVATE_GUID_BASIC2",
					Properties.Resources.TurboActivate_basic2),
				CreateObsoleteTalrodexSolverProduct("2 Pro", "pro2", "TURBOACTIVATE_GUID_PRO2",
					Properties.Resources.TurboActivate_pro2),
				CreateObsoleteTalrodexSolverProduct("2 Edge", "edge2", "TURBOACTIVATE_GUID_EDGE2",
					Properties.Resources.TurboActivate_edge2),
				CreateObsoleteTalrodexSolverProduct("1 Basic", "basic", "TURBOACTIVATE_GUID_BASIC",
					Properties.Resources.TurboActivate_basic),
				CreateObsoleteTalrodexSolverProduct("1 Pro", "pro", "TURBOACTIVATE_GUID_PRO",
					Properties.Resources.TurboActivate_pro),
				CreateObsoleteTalrodexSolverProduct("1 Edge", "edge", "TURBOACTIVATE_GUID_EDGE",
					Properties.Resources.TurboActivate_edge),

				// calcs
				CreateProduct("PLOcalc", "PLOcalc_basic", "PLOCalc",
					"TURBOACTIVATE_GUID_PLOCALC", @"C:\TalrodexSOLVER_PLO_Calc",
					Resources.TurboActivate_PLObasic, ProductKindEnumFlag.None, "https://store.vendor.example/products/PLOCalc")
					
			};
			
			return _allProducts;
		}

		public static bool IsProductFree(Product product) {
			// A blank or whitespace-only GUID marks a product that needs no licence, like the free
			// entry.
			if (String.IsNullOrWhiteSpace(product.GUID)) {
				return true;
			}

			return false;

		}

		public static bool IsProductRegistered(Product product, out string registeredString, out bool needsRenew) {

			LoadTurboActivateFiles();

			needsRenew = false;
			registeredString = "";
			// Versioned products also report the end date of their update coverage, formatted
			// yyyy-MM-dd in the message. needsRenew is set whenever now is past that date, even
			// when the product isn't activated.
			if (product.ProductKind.HasFlag(ProductKindEnumFlag.HasVersionFeature))
			{

				var isActivated = TurboActivate.IsActivatedAndDateFeature(product.GUID,
					out List<string> _, out DateTime until);

				registeredString = isActivated ? "Registered. Includes updates to " + until.ToString("yyyy-MM-dd") : "";

				if (DateTime.Now > until)
				{
					needsRenew = true;
				}

				return isActivated;
			}
			else
			{
				// Other products have only a yes/no state, so the message is either "Registered"
				// or empty.
				bool isActivated = IsProductRegistered(product);

				if (isActivated) {
					registeredString = "Registered";
				}

				return isActivated;
			}

		}

		public static bool IsProductRegistered(Product product) {

			LoadTurboActivateFiles();
			
			// TurboActivate reports activation as a status code, and only 0 counts as activated.
			int result = TurboActivate.IsActivated(product.GUID);

			return (result == 0);
		}
    }
}
