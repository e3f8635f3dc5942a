/*
 * Adds licensing details to BasicProduct: version GUID, directory, raw TurboActivate bytes, kind
 * flags and purchase URL.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows.Forms;
using ObnoRo;


namespace ObnoRo.TA
{
    public class Product : BasicProduct
    {
        public string GUID { get; set; }
        public string DefaultDirectory { get; set; }

        public byte[] TurboActivate { get; set; }

        public ProductKindEnumFlag ProductKind { get; set; }

        
        /// <summary>
        /// Other properties stay null or default until assigned.
        /// </summary>
        public Product(string name, string code, string family) : base(name, code, family)
        {
        }

        public string PurchaseUrl { get; set; }
    }
}
