/*
 * Drives the install-and-update page for one product. The constructor loads the product's
 * configuration and the global open-folder setting, and the InstallDir setter keeps the install
 * directory in sync with that configuration. Update refuses to start while matching executables
 * from the install directory are running. It may then ask which installed products to import
 * settings folders from, and runs the product update followed by those folder copies on a
 * background thread. Both steps report to a shared logger, and Cancel reaches whichever step is
 * current through a shared handler field. Exit can open the install folder before shutting the
 * application down.
 */
using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using Microsoft.VisualBasic.FileIO;
using ObnoRo.Configuration;
using ObnoRo.Pages.Windows;
using ObnoRo.TA;
using ObnoRo.Util;
using ObnoRo.VersionManager;
using Application = System.Windows.Application;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using MessageBox = System.Windows.MessageBox;
using Page = System.Windows.Controls.Page;
using ScrollViewer = System.Windows.Controls.ScrollViewer;
using System.IO;
using System.Diagnostics;

namespace ObnoRo.Pages
{
    public partial class InstallPage : Page, INotifyPropertyChanged
    {
        /// <summary>
        /// Per-product configuration. InstallDir's setter writes into it, so it must exist before
        /// InstallDir is first assigned.
        /// </summary>
        private Configuration.Configuration _config;
        private string _infoMessage;
        public string _installDir;
        Logger logger;
        /// <summary>
        /// The step that Cancel forwards to. The worker thread sets it just before each step
        /// starts, and it stays null until the first update.
        /// </summary>
        ICancellable _currentHandler;
        bool _openInstallationDirOnClose;

        public InstallPage(Product product, string directory)
        {
            Product = product;
            InitializeComponent();
            // Comes after InitializeComponent because LogScroll and LogBlock are only populated by
            // it.
            logger = new Logger(Dispatcher, LogScroll, LogBlock);
            _config = Configuration.Configuration.CreateForProduct(product);
            // A null directory falls back to the stored one. Either way, the setter writes the
            // value back into _config.
            InstallDir = directory ?? _config.InstallDirectory;
            // Defaults to true: with nothing stored, null differs from "False", so only a stored
            // "False" turns it off. The setter then writes the result back to the global settings.
            OpenInstallationDirOnClose = Configuration.Configuration.ReadGlobal("OpenInstallationDirOnClose", null) != false.ToString();
        }

        public string InfoMessage
        {
            get => _infoMessage;
            set { _infoMessage = value; OnPropertyChanged(); }
        }

        public string InstallDir
        {
            get => _installDir;
            set
            {
                _installDir = value;
                OnPropertyChanged();
                // Every change, including one from the folder dialog, is mirrored into the product
                // configuration.
                _config.InstallDirectory = value;
            }
        }

        public string WelcomeMessage => $"Install / Update your {Product.Name}";

        public Product Product { get; }

        public bool OpenInstallationDirOnClose
        {
            get => _openInstallationDirOnClose;
            set
            {
                _openInstallationDirOnClose = value;
                OnPropertyChanged();
                // Persisted on each assignment, so the next constructor reads the latest choice
                // back.
                Configuration.Configuration.WriteGlobal("OpenInstallationDirOnClose", value.ToString());
            }
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Does nothing before an update has started, because the handler is still null then.
            _currentHandler?.Cancel();
        }

        /// <summary>
        /// Returns full paths of processes whose name contains "talrodex" or "plocalc" (any case)
        /// and whose executable sits directly in InstallDir. Names containing "obnoro" are skipped
        /// first, even if they also match.
        /// </summary>
        private List<string> ListExistingTalrodexProcessesInThisFolder()
        {
            var processes = Process.GetProcesses();

            var list = new List<string>();
            foreach (var process in processes) {
                string processName = process.ProcessName;
                if (processName.ToLower().Contains("obnoro")) continue;

                if (processName.ToLower().Contains("talrodex") || processName.ToLower().Contains("plocalc"))
                {
                    // Reading MainModule can throw for processes this one cannot inspect, and the
                    // empty catch silently skips them.
                    try {
                        string path = process.MainModule.FileName;
                        string dir = Path.GetDirectoryName(path);
                        if (dir == null) continue;
                        // Only the immediate parent directory is compared, case-insensitively, so
                        // an executable in a subfolder of InstallDir does not count.
                        if (string.Equals(Path.GetFullPath(dir), Path.GetFullPath(InstallDir), StringComparison.OrdinalIgnoreCase)) {
                            list.Add(path);
                        }
                    }
                    catch { }
                }
            }

            return list;
        }

        private bool CheckNoRunningProcesses(string msg)
        {
            var existingTalrodexProceeses = ListExistingTalrodexProcessesInThisFolder();
            // Any single match blocks the caller, and every matching path is logged so the user
            // knows what to close.
            if(existingTalrodexProceeses.Count > 0) {
                logger.Log(msg + " Please kill the following processes before continuing:", VerbosityLevelEnum.Quiet);
                foreach (var p in existingTalrodexProceeses)
                {
                    logger.Log(p, VerbosityLevelEnum.Quiet);
                }
                return false;
            }

            return true;
        }

        private void DeactivateButton_Click(object sender, RoutedEventArgs e)
        {
            MessageBox.Show("Please navigate 'Back' to main page to deactivate your license.", "Deactivation");
        }

        /// <summary>
        /// Names one subfolder to copy. DirName is appended to both Source and Destination.
        /// </summary>
        class SettingsCopyOperation
        {
            public string Source { get; }
            public string Destination { get; }
            public string DirName { get; }

            public SettingsCopyOperation(string source, string destination, string directoryName)
            {
                Source = source;
                Destination = destination;
                DirName = directoryName;
            }
        }

        /// <summary>
        /// Runs its operations in list order. Cancel is only checked between operations, so a
        /// folder copy already in progress finishes.
        /// </summary>
        class SettingsCopyHandler: ICancellable
        {
            private List<SettingsCopyOperation> Operations { get; }
            public event UpdageProgressDelegate UpdateProgress;
            private bool Cancelled { get; set; }

            public void OnUpdateProgress(ProgressUpdateMessage msg, VerbosityLevelEnum verbosity = VerbosityLevelEnum.Normal)
            {
                UpdateProgress?.Invoke(msg, verbosity);
            }

            public SettingsCopyHandler(List<SettingsCopyOperation> operations)
            {
                Operations = operations;
            }
            public void Perform()
            {
                foreach(var op in Operations)
                {
                    if (Cancelled)
                    {
                        OnUpdateProgress("Operation cancelled by user.");
                        return;
                    }
                    Perform(op);
                }
            }

            private void Perform(SettingsCopyOperation op)
            {
                // For example, Source C:\Old, Destination C:\New and DirName Ranges copy
                // C:\Old\Ranges into C:\New\Ranges.
                var destination = Path.Combine(op.Destination, op.DirName);
                var source = Path.Combine(op.Source, op.DirName);

                // A missing source folder is skipped without any message.
                if (Directory.Exists(source))
                {
                    OnUpdateProgress($"Copying {source} to {op.Destination}", VerbosityLevelEnum.Normal);
                    SharedAll.Util.DirectoryUtil.CreateDirectory(destination);
                    // Files that already exist in the destination are overwritten, and files
                    // present only there are left in place.
                    FileSystem.CopyDirectory(source, destination, overwrite: true);
                }
            }

            public void Cancel()
            {
                Cancelled = true;
            }
        }

        /// <summary>
        /// Returns false only when the user cancels the import dialog; otherwise true, with a list
        /// that may be empty. The dialog is offered only when InstallDir does not exist yet and the
        /// family is "TalrodexSOLVER".
        /// </summary>
        private bool RequestCopyOperations(out List<SettingsCopyOperation> copyOperations)
        {
            copyOperations = new List<SettingsCopyOperation>();

            // Import is offered only when the folder does not exist yet and the family matches.
            // Otherwise the list stays empty and the update proceeds.
            if (!Directory.Exists(this.InstallDir) && this.Product.Family == "TalrodexSOLVER")
            {
                var window = new ImportSettingsFromExistingProductWindow();

                // Places the dialog 100 units right of and below the page's top-left corner on
                // screen.
                Point location = this.PointToScreen(new Point(100, 100));
                window.WindowStartupLocation = WindowStartupLocation.Manual;
                window.Left = location.X;
                window.Top = location.Y;

                window.SetProduct(this.Product);
                window.ShowDialog();

                // Only an explicit false aborts. A null result, as when the dialog closes without
                // setting one, still proceeds.
                if (window.DialogResult != null && window.DialogResult == false)
                    return false;

                // Each selected product yields four operations, one per folder name, so two
                // selections give eight copies, all into InstallDir.
                var selected = window.SelectedProducts;
                if (selected != null)
                {
                    foreach (var p in selected)
                    {
                        var dirsToCopy = new[] { "Ranges", "TreeBuilding", "PreflopTreeBuilding", "HandOrders"};

                        foreach (var d in dirsToCopy)
                            copyOperations.Add(new SettingsCopyOperation(p.InstalledDirectory, InstallDir, d));
                    }
                }
            }
            return true;
        }
        
        private void UpdateButton_Click(object sender, RoutedEventArgs e)
        {
            // Runs before anything else, so a blocked update changes no state and opens no dialog.
            if (!CheckNoRunningProcesses("Can't start update."))
                return;

            var complexHandler = new ComplexUpdateHandler(this.Product, InstallDir);
            complexHandler.UpdateProgress += logger.Log;
            // Asked before the buttons are toggled, so backing out of the import dialog leaves the
            // page unchanged.
            var result = RequestCopyOperations(out var copyOperations);
            if (!result)
                return;

            var migrationHandler = new SettingsCopyHandler(copyOperations);
            migrationHandler.UpdateProgress += logger.Log;

            ExitButton.IsEnabled = false;
            CancelButton.IsEnabled = true;

            // Runs off the UI thread so the page stays responsive. The update runs before the
            // settings copy, and an exception in the update skips the copy.
            var thread = new Thread(() => {
                try
                {
                    // Switched before each step so Cancel reaches the running one. Cancelling the
                    // update does not also cancel the later copy step, which has its own flag.
                    _currentHandler = complexHandler;
                    complexHandler.Perform();
                    _currentHandler = migrationHandler;
                    migrationHandler.Perform();
                }
                catch (Exception ex)
                {
                    // An exception left on this thread would end the whole application.
                    logger.Log("Unexpected error: " + ex.Message, VerbosityLevelEnum.Normal);
                }
                finally
                {
                    // Adds a blank line to the log after every run, whether it finished, failed or
                    // was cancelled.
                    logger.Log("", VerbosityLevelEnum.Normal);
                    // Controls may only be changed on the UI thread, hence Dispatcher.Invoke. This
                    // re-enables Exit and disables Cancel once the run ends.
                    Dispatcher.Invoke(() => { ExitButton.IsEnabled = true; CancelButton.IsEnabled = false; });
                }
            });
            thread.Start();
        }

        private void SelectInstallDirButton_Click(object sender, RoutedEventArgs e)
        {
            var dirDialog = new System.Windows.Forms.FolderBrowserDialog
            {
                SelectedPath = InstallDir,
                Description = "Select installation directory",
                ShowNewFolderButton = true
            };

            // Only OK changes InstallDir, and that change in turn updates the product
            // configuration.
            using (dirDialog)
                if (dirDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    InstallDir = dirDialog.SelectedPath;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private void ExitButton_Click(object sender, RoutedEventArgs e)
        {
            // The folder is opened only if it exists and the setting is on, and the application
            // shuts down either way.
            if (Directory.Exists(InstallDir) && OpenInstallationDirOnClose)
            {
                Process.Start(InstallDir);
            }

            Application.Current.Shutdown();
        }

        private void OpenInstallDirButton_Click(object sender, RoutedEventArgs e)
        {
            if (Directory.Exists(InstallDir))
                Process.Start(InstallDir);
        }
    }
}
