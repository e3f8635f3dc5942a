/*
 * Pairs one parsed update entry with the product directory it belongs to; both can be reassigned
 * after construction.
 */
namespace ObnoRo.Util
{
	public class ProductUpdateEntry
	{
		public UpdateEntry UpdateEntry { get; set; }
		public string ProductDirectory { get; set; }

		public ProductUpdateEntry(UpdateEntry updateEntry, string productDirectory)
		{
			this.UpdateEntry = updateEntry;
			this.ProductDirectory = productDirectory;
		}
	}
}
