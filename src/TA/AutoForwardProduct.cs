/*
 * Pairs a product with a directory path; both are set once in the constructor.
 */
namespace ObnoRo.TA
{
    public class AutoForwardProduct {
        public Product Product { get; }
        public string Directory { get; }

        public AutoForwardProduct(Product product, string directory) {
            Product = product;
            Directory = directory;
        }
    }
}
