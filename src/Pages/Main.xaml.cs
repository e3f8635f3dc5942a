using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using ObnoRo.TA;

namespace ObnoRo.Pages
{
    /// <summary>
    /// The start page: the product chooser with each product's licence status.
    /// </summary>
    public partial class Main : Page, INotifyPropertyChanged
    {
        // Navigating Back makes the page anew, and it must then stay, so the installation in the
        // current directory forwards only on the first opening.
        private static bool _autoForwardChecked;

        private bool _showOldProducts;
        private Product _selectedProduct;
        private bool _selectedProductUsable;
        private string _statusMessage;

        public Main()
        {
            InitializeComponent();
        }

        public bool ShowOldProducts
        {
            get => _showOldProducts;
            set { _showOldProducts = value; OnPropertyChanged(); OnPropertyChanged(nameof(Products)); }
        }

        /// <summary>
        /// The list is built again on every read. ShowOldProducts raises a change for Products, so
        /// the bound list re-queries. Obsolete products stay hidden unless ShowOldProducts is set.
        /// </summary>
        public List<Product> Products => LicenceOperations.ListAllProducts()
            .Where(p => ShowOldProducts || !p.ProductKind.HasFlag(ProductKindEnumFlag.ObsoleteProduct))
            .ToList();

        public Product SelectedProduct
        {
            get => _selectedProduct;
            set
            {
                _selectedProduct = value;
                // Usability is worked out once, at selection. ShowStatus also sets StatusMessage.
                // Null skips the check, so the message is cleared below instead.
                _selectedProductUsable = value != null && ShowStatus(value);
                if (value == null)
                    StatusMessage = "";
                OnPropertyChanged();
                OnPropertyChanged(nameof(IsProductSelected));
                OnPropertyChanged(nameof(CanBuy));
            }
        }

        public bool IsProductSelected => SelectedProduct != null;

        public bool CanBuy => !string.IsNullOrEmpty(SelectedProduct?.PurchaseUrl);

        public string StatusMessage
        {
            get => _statusMessage;
            set { _statusMessage = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// Shows the product's licence status, and returns whether it may be installed: a free or
        /// a registered product. A failing licence check is shown and counts as not registered.
        /// </summary>
        private bool ShowStatus(Product product)
        {
            if (LicenceOperations.IsProductFree(product))
            {
                StatusMessage = $"{product.Name} is free.";
                return true;
            }

            try
            {
                // If loading the library throws, the catch below shows the error and the product
                // counts as not registered.
                TurboActivate.LoadTurboActivateLibrary();
                if (!LicenceOperations.IsProductRegistered(product, out string registeredString, out bool needsRenew))
                {
                    StatusMessage = $"{product.Name} is not registered.";
                    return false;
                }

                StatusMessage = needsRenew ? registeredString + "\nYour updates have expired. Renew your licence to get newer versions." : registeredString;
                return true;
            }
            catch (Exception ex)
            {
                StatusMessage = "Licence check failed. " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Started inside an installation, where the updater copies itself, the page goes straight
        /// on to the product whose TurboActivate*.dat lies there.
        /// </summary>
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // The flag is static and set before the lookup, so a page made anew by Back never
            // forwards, even when this first check found nothing.
            if (_autoForwardChecked)
                return;
            _autoForwardChecked = true;

            string directory = Directory.GetCurrentDirectory();
            var product = LicenceOperations.GetLocalProductBasedOnTurboActivate(directory);
            if (product == null)
                return;

            var autoForward = new AutoForwardProduct(product, directory);
            // A free or registered product goes to installing into this directory; any other goes
            // to registration first.
            if (ShowStatus(autoForward.Product))
                NavigationService.Navigate(new InstallPage(autoForward.Product, autoForward.Directory));
            else
                NavigationService.Navigate(new RegisterProductPage(autoForward.Product));
        }

        private void InstallButton_Click(object sender, RoutedEventArgs e)
        {
            // This uses the value cached at selection. The deactivate handler refreshes it.
            if (_selectedProductUsable)
                NavigationService.Navigate(new InstallPage(SelectedProduct, null));
            else
                NavigationService.Navigate(new RegisterProductPage(SelectedProduct));
        }

        private void DeactivateButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                TurboActivate.LoadTurboActivateLibrary();
                // The result code is shown through GetErrorMessage whatever it is, success
                // included.
                int result = TurboActivate.Deactivate(SelectedProduct.GUID);
                MessageBox.Show(TurboActivate.GetErrorMessage(result), "Deactivation");
            }
            catch (Exception ex)
            {
                StatusMessage = "Deactivation failed. " + ex.Message;
                // Returning here keeps the failure message from being overwritten by the status
                // check below.
                return;
            }
            // The status is checked again so that Install goes to registration once the licence is
            // gone.
            _selectedProductUsable = ShowStatus(SelectedProduct);
        }

        private void BuyButton_Click(object sender, RoutedEventArgs e)
        {
            // CanBuy is tested again, so an empty or missing URL never reaches Process.Start.
            if (CanBuy)
                Process.Start(SelectedProduct.PurchaseUrl);
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
