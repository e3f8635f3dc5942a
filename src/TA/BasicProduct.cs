using System.IO;
using ObnoRo.Util;

namespace ObnoRo.TA
{
    /// <summary>
    /// What identifies a product: its human-readable name, the code used on the hosting, and
    /// the family of products that share settings.
    /// </summary>
    public class BasicProduct
    {
        public string Name { get; }
        public string Code { get; }
        public string Family { get; }

        public BasicProduct(string name, string code, string family)
        {
            Name = name;
            Code = code;
            Family = family;
        }

        /// <summary>
        /// Reads the product file that ComplexUpdateHandler writes (code, name, family); null when
        /// no product is installed there.
        /// </summary>
        public static BasicProduct InstalledProduct(InstallationPaths paths)
        {
            if (!File.Exists(paths.ProductFile))
                return null;

            string[] lines = File.ReadAllLines(paths.ProductFile);
            return new BasicProduct(lines[1], lines[0], lines[2]);
        }
    }
}
