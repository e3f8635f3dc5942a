/*
 * Lets the user enter a registration code for a product, checks its format locally, and passes
 * well-formed codes to the activation call. On success it navigates to an InstallPage for the same
 * product with a success message. On failure it shows the error code and its text, plus extra
 * hints for results 1 and 5. The bold message block is shown or hidden automatically depending on
 * whether its text is blank.
 */
using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using ObnoRo.TA;

namespace ObnoRo.Pages
{
    public partial class RegisterProductPage : Page, INotifyPropertyChanged
    {
        private string _infoMessage;
        private string _infoMessageBold;
        /// <summary>
        /// Starts hidden, so nothing bold shows until a failed activation sets text.
        /// </summary>
        private Visibility _infoMessageBoldVisibility = Visibility.Hidden;

        public RegisterProductPage(Product product)
        {
            Product = product;
            InitializeComponent();
        }

        public Product Product { get; }

        public string RegistrationCode { get; set; }

        public string ProductName => Product?.Name;

        public string InfoMessage
        {
            get => _infoMessage;
            set { _infoMessage = value; OnPropertyChanged(); }
        }

        public string InfoMessageBold
        {
            get => _infoMessageBold;
            set
            {
                // Visibility is updated before the text, and whitespace-only text counts as blank.
                InfoMessageBoldVisibility = string.IsNullOrWhiteSpace(value) ? Visibility.Hidden : Visibility.Visible;
                _infoMessageBold = value; OnPropertyChanged();
            }
        }

        public Visibility InfoMessageBoldVisibility
        {
            get => _infoMessageBoldVisibility;
            set { _infoMessageBoldVisibility = value; OnPropertyChanged(); }
        }

        public string RegistrationCodeMessage => $"Enter your registration code for {Product?.Name}";

        /// <summary>
        /// Accepts seven four-character groups of ASCII letters or digits joined by single dashes,
        /// such as ABCD-1234-EFGH-5678-IJKL-9012-MNOP, which is 34 characters in all. Null fails.
        /// </summary>
        private bool IsRegistrationCodeProper(string code)
        {
            string lettersDigits = "[0-9a-zA-Z]{4}";
            string dash = @"[\-]";
            string pattern = "(" + lettersDigits + dash + "){6}" + lettersDigits;
            return code != null && new Regex("^" + pattern + "$").IsMatch(code);
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // Trimming first lets a pasted code with surrounding spaces pass the check.
            string registrationCode = RegistrationCode?.Trim();
            if (!IsRegistrationCodeProper(registrationCode))
            {
                InfoMessage = "Incorrect format of registration string. It must contain exactly 7 blocks of 4 alphanumeric characters, separated by a '-' sign.";
                // Clears any bold hint left over from an earlier failed activation.
                InfoMessageBold = "";
                return;
            }

            // Zero means success. Any other value is shown to the user together with its message.
            int result = TurboActivate.CheckKeyAndActivate(Product.GUID, registrationCode);

            if (result == 0)
            {
                // A null directory makes InstallPage use the directory stored for this product.
                var nextPage = new InstallPage(Product, null);
                nextPage.InfoMessage = "Registration Successful!";
                NavigationService.Navigate(nextPage);
            }
            else
            {
                string addInfo = $"Registration Failed with Code {result}. {TurboActivate.GetErrorMessage(result)}";
                string boldInfo = "";
                if (result == 1)
                {
                    addInfo += "\n\n Please make sure that you are entering valid code (preferably copy-paste from registration email)";
                    addInfo += "\n\n Please make sure that you have selected the proper product.";

                    // Any product name containing the character 2 gets the bold notice about older
                    // licenses.
                    if (Product.Name.Contains("2"))
                    {
                        boldInfo = "PLEASE READ THIS CAREFULLY\nif you bought your license before March 2021.";
                        boldInfo += "\nCurrently selected product is TalrodexSolver 2.x\nbut licenses bought before that date are valid for TalrodexSolver 1.x.\nPlease navigate Back and select menu Options->Show old products";
                    }
                }
                if (result == 5)
                {
                    addInfo += "\n\nIn order to activate TalrodexSolver on this computer you should reset TalrodexSolver activations on other computers. \r\nYou can do that by following steps from https://licenses.vendor.example/reset\r\nThere is also a section on what to do when you don't have an access to the computer anymore. ";
                }
                addInfo += "\n";

                InfoMessage = addInfo;
                // Empty bold text also hides the bold block through the setter.
                InfoMessageBold = boldInfo;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
