using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using ObnoRo.TA;

namespace ObnoRo.Pages.Windows
{
    /// <summary>
    /// Offers the installed products of the same family, whose settings can be copied into a new
    /// installation.
    /// </summary>
    public partial class ImportSettingsFromExistingProductWindow : Window
    {
        public class ExistingProduct
        {
            public string Name { get; set; }
            public string InstalledDirectory { get; set; }
            public bool IsSelected { get; set; }
        }

        public ObservableCollection<ExistingProduct> Products { get; } = new ObservableCollection<ExistingProduct>();

        public List<ExistingProduct> SelectedProducts { get; private set; }

        public ImportSettingsFromExistingProductWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Must be called before the window is shown. Lists the other products of the family whose
        /// configured install folder exists.
        /// </summary>
        public void SetProduct(Product product)
        {
            foreach (var p in LicenceOperations.ListAllProducts())
            {
                if (p.Code == product.Code || p.Family != product.Family)
                    continue;

                string directory = Configuration.Configuration.CreateForProduct(p).InstallDirectory;
                if (Directory.Exists(directory))
                    Products.Add(new ExistingProduct { Name = p.Name, InstalledDirectory = directory });
            }
        }

        private void ImportButton_Click(object sender, RoutedEventArgs e)
        {
            SelectedProducts = Products.Where(p => p.IsSelected).ToList();
            DialogResult = true;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
