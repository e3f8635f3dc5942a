/*
 * Downloads the products file from its configured link and parses it into a map from product to
 * release channels.
 */
using System.Collections.Generic;

namespace ObnoRo.Util
{
	class ProductsUtil
	{
		public static Dictionary<string, List<string>> GetProducts(Downloader d)
		{
			var json = d.DownloadText(UpdaterLinks.ProductsFile, "Products file", VerbosityLevelEnum.Normal);
			return ProductsJSONParser.Parse(json);
		}
	}
}
