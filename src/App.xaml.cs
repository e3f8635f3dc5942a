/*
 * Runs the updater's startup: it first resolves the download hosting, then picks a mode from the
 * command-line arguments. Some modes do one job and exit: a version check, a hosting switch, or
 * clearing configuration. The others run the self-update cycle. With no arguments the updater
 * looks for a newer version of itself; if there is one, it copies its own executable to a temp
 * file and restarts it with "self-update". That process updates the updater and launches the
 * updated executable with "force-run", which opens the main page. Network work goes through
 * WithUpdater, and its follow-up action, including any exception, runs back on the calling thread,
 * where OnStartup's catch blocks turn failures into dialogs and exit code 1.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using ObnoRo.Util;
using ObnoRo.VersionManager;
using ObnoRo.Version;
using EltaNor.Util;
using ObnoRo.Configuration;
using ObnoRo.TA;

namespace ObnoRo
{
	public partial class App : Application
	{
		/// <summary>
		/// Executable file name made from the assembly title plus ".exe", e.g. a title "Updater"
		/// gives "Updater.exe"; it stays unset when there is no title attribute.
		/// </summary>
		public static string AppFileName { get; set; }
		
		static App()
		{
			// SingleOrDefault gives null when the assembly has no title attribute, which leads to
			// the message below and skips the culture setup.
			AssemblyTitleAttribute appTitle = (AssemblyTitleAttribute)Assembly.GetExecutingAssembly()
				.GetCustomAttributes(typeof(AssemblyTitleAttribute)).SingleOrDefault();

			if (appTitle == null) {
				MessageBox.Show("Failed to start ObnoRo");
				return;
			}

			AppFileName = appTitle.Title + ".exe";

			SetDefaultCulture();
		}

		private static void SetDefaultCulture()
		{
			// Builds a writable copy of the invariant culture, because the shared InvariantCulture
			// instance is read-only, and makes it the default thread culture, so number formatting
			// doesn't follow regional settings; with it, double.NaN formats as "nan".
			var ci = new System.Globalization.CultureInfo(System.Globalization.CultureInfo.InvariantCulture.Name);
			ci.NumberFormat.NaNSymbol = "nan";
			System.Globalization.CultureInfo.DefaultThreadCurrentCulture = ci;
		}
        
        // this is called after Main()
	    protected override void OnStartup(StartupEventArgs e) {
		    // Hosting is resolved before any argument is read; if this throws, every mode,
		    // including the console ones, ends with exit code 1.
		    try {
			    UpdaterLinks.GetHosting();
		    } catch (Exception ex) {
			    MessageBox.Show("Can't start the Updater.\n" + ex.Message, "Startup Failure");
			    Shutdown(1);
			    return;
		    }

		    try {
			    // Contains finds the word at any position, but the path is read only from the
			    // second argument: ["check_new_version", "C:\App"] checks C:\App, while a lone
			    // "check_new_version" checks the current directory.
			    if (e.Args.Contains("check_new_version")) {
				    var path = e.Args.Length >= 2 ? e.Args[1] : ".";
				    CheckNewVersion(path);
				    Shutdown(0);
				    return;
			    }

			    // With no value the alternative hosting is cleared; with one, the second argument
			    // becomes the hosting, and the resulting value is printed.
			    if (e.Args.Contains("alternative_hosting")) {
				    if (e.Args.Length == 1) {
					    AlternativeHosting.ClearAlternativeHosting();
					    Console.WriteLine($"Hosting brought back to default {UpdaterLinks.Hosting}");
				    } else {
					    AlternativeHosting.SetAlternativeHosting(e.Args[1]);
					    Console.WriteLine($"Hosting set to default {UpdaterLinks.Hosting}");
				    }
				    Shutdown(0);
				    return;
			    }

			    if (e.Args.Contains("clear")) {
				    // Deletes the global configuration first, then each known product's
				    // configuration, and gathers every result into one dialog.
				    var cleared = Configuration.Configuration.DeleteAllGlobal();

				    string msg = $"Clear global: {cleared}";

				    foreach (var product in LicenceOperations.ListAllProducts()) {
					    var clearedLocal = Configuration.Configuration.CreateForProduct(product).DeleteAll();
					    msg += $"\ncleared product {product.Code}: {clearedLocal}";
				    }

				    MessageBox.Show(msg);
				    Shutdown(0);
				    return;
			    }
			    
			    if (UACUtil.RunningAsAdmin()) {
				    if(MessageBox.Show("The program is currently being run as administrator. This is not recommended and may cause problems if you "+
				                       "run it as admin and later as non-admin.\n"+
				                       "\n"+
				                       "Are you sure you want to continue?",
					    "Running as administrator", MessageBoxButton.YesNo) == MessageBoxResult.No) {
						Shutdown(0);
						return;
				    }
			    }


			    // Only the modes that continue past this point raise the Startup event; the
			    // one-job modes above have already returned.
			    base.OnStartup(e);

			    // Runs in the temp copy. It updates the updater, then, unless "no-run" is present,
			    // launches the updated executable with "force-run" and exits. Every branch returns
			    // an action, so dialogs and Shutdown happen on the calling thread.
			    if (e.Args.Length != 0 && e.Args[0] == "self-update") {
				    WithUpdater(selfUpdater => {
					    selfUpdater.CheckForNewUpdaterVersion();
					    var result = selfUpdater.PerformWithResult();
					    
					    if(!result.IsOK)
						    return () => {
							    MessageBox.Show("Updater wasn't able to update itself. Please try again." + Environment.NewLine + result.ErrorMessage, "Self-Update Failure");
							    Shutdown(1);
						    };
					    
					    // force-run is default if no-run is not provided.
					    if (e.Args.Contains("no-run"))
						    return () => {
							    Shutdown(0);
						    };

					    // A null process counts as a failed launch and leads to the dialog below
					    // with exit code 1.
					    if(ExecuteProcess(selfUpdater.GetUpdaterPathAfterUpdate(),"force-run") != null)
						    return () => {
							    Shutdown(0);
						    };
					    
					    return () => {
						    MessageBox.Show("Updater wasn't able to start after self-update. Please try again.", "Self-Update Failure");
						    Shutdown(1);
					    };
				    });
			    } else if (e.Args.Length != 0 && e.Args[0] == "force-run") {
				    // Reached after a finished self-update, so no version check is made and the
				    // main page opens directly.
				    StartNormally();
			    } else if (e.Args.Length == 0) {
				    // A plain launch restarts from a temp copy when a newer updater exists;
				    // otherwise it opens the main page.
				    WithUpdater(selfUpdater => {
					    selfUpdater.CheckForNewUpdaterVersion();
					    if (selfUpdater.ShouldUpdate)
						    return () => RestartFromTemp(true);
					    return StartNormally;
				    });
			    } else {
				    // Any other first argument lands here, e.g. ["no-run"] alone, and exits with
				    // code 0.
				    MessageBox.Show("Unknown command line arguments [" + string.Join(", ", e.Args) + "]", "Failure");
				    Shutdown(0);
			    }
		    } catch (DownloadFailedException downloadFailure) {
			    // Also catches download failures thrown inside WithUpdater's worker thread,
			    // because they are rethrown on this thread.
			    var message = new [] {
				    $"Updater has failed to start. The download of a file {downloadFailure.DownloadedURL} has failed.",
				    "",
				    "The most likely reasons are:",
				    " - your computer has no internet connection.",
				    "     You can open any website in a browser to see if that's the case.",
				    "",
				    " - your computer has internet connection, but the access to https://files.vendor.example/ is blocked.",
				    "     Try to open https://files.vendor.example/ in your browser to see if that's the case. ",
				    "",
				    " - your computer has internet connection and access to files.vendor.example, but something is blocking ObnoRo from accessing it.",
				    "   In this case you can check if some virus or ant-virus program is not blocking ObnoRo from accessing the internet.",
				    "",
				    "If it's none of the above please try again in couple of minutes and if the issue persists please contact us at support@vendor.example"
			    };
			    MessageBox.Show(string.Join(Environment.NewLine, message),
				    "Failure - can't download files.");
			    Shutdown(1);
		    } catch (Exception ex) {
			    MessageBox.Show("Updater has failed to start. Error description: \n" + ex, "Failure");
			    Shutdown(1);
		    }
	    }

	    /// <summary>
	    /// If the updater itself is outdated, this prints "SelfUpdate" and restarts from temp with
	    /// "self-update no-run", so no product check happens in this run; otherwise it prints the
	    /// product check result.
	    /// </summary>
	    private void CheckNewVersion(string path) {
		    WithUpdater(selfUpdater => {
			    selfUpdater.CheckForNewUpdaterVersion();
			    if (selfUpdater.ShouldUpdate) {
				    Console.WriteLine("SelfUpdate");
				    return () => RestartFromTemp(false);
			    }
			    return () => {
				    DoCheckNewVersion(path);
			    };
		    });
	    }

	    private static void DoCheckNewVersion(string path) {
		    // Each outcome, including an exception, is written to standard output as one line:
		    // "Nothing", "New" or "Error: ...".
		    var task = Task.Run(() => {
			    try {
			    var result = CheckNewVersions.CheckIfNewVersionAvailable(path);
			    switch (result.Result) {
				    case CheckNewVersions.CheckResultEnum.NoNewVersions:
					    Console.WriteLine("Nothing");
					    break;
				    case CheckNewVersions.CheckResultEnum.NewVersionsAvailable:
					    Console.WriteLine("New");
					    break;
				    case CheckNewVersions.CheckResultEnum.ErrorRetrievingInfo:
					    Console.WriteLine("Error: " + result.Message);
					    break;
				    default:
					    throw new ArgumentOutOfRangeException();
			    }
			    } catch (Exception ex) {
				    Console.WriteLine("Error: " +ex.Message);
			    }
		    });

		    // Waits at most one second; on timeout it prints "Error: Timeout" and returns while
		    // the task may still be running.
		    bool done = task.Wait(1000);

		    if (!done) {
			    Console.WriteLine("Error: Timeout");
		    }
	    }

	    protected override void OnExit(ExitEventArgs e) {
		    try {
			    // Cleanup errors are ignored so base.OnExit still runs.
			    TurboActivate.Cleanup();
		    } catch (Exception) {
		    }
		    base.OnExit(e);
	    }

        /// <summary>
        /// Runs the callback on a new thread and blocks in Join until it ends; postAction is read
        /// only after Join, so the value written by the worker is the one invoked here on the
        /// calling thread.
        /// </summary>
        private static void WithUpdater(Func<SelfUpdateHandler, Action> callback) {
			var selfUpdater = new SelfUpdateHandler();
            var postAction = new Action(() => { });
            var thread = new Thread(() => {
                try {
                    postAction = callback(selfUpdater);
                } catch (Exception ex) {
                    // ExceptionDispatchInfo rethrows the original exception, with its stack trace,
                    // when postAction runs on the calling thread, so OnStartup's catch blocks see
                    // its real type.
                    postAction = () => ExceptionDispatchInfo.Capture(ex).Throw();
                }
            });
			thread.Start();
			thread.Join();
            postAction();
		}

	    private void RestartFromTemp(bool runAfterUpdate)
		{
			var exeToRun = Assembly.GetExecutingAssembly().Location;
			
			// The string splits at the space when the process starts: "self-update no-run" arrives
			// as ["self-update", "no-run"], which makes the temp copy update without relaunching.
			string argument = runAfterUpdate ? "self-update" : "self-update no-run";

			if (ExecuteFromTemp(exeToRun, argument) != null) {
				Shutdown(0);
				return;
			}
			
			MessageBox.Show("Updater wasn't able to start background process from Temp directory.", "Failure");
			Shutdown(1);
		}

		private void StartNormally()
		{
			// Setting StartupUri here makes WPF load the main page once startup finishes; modes
			// that only shut down leave it unset.
			StartupUri = new Uri("Pages/Main.xaml", UriKind.Relative);
		}

		private Process ExecuteFromTemp(string exeToRun, string argument)
		{
			// GetTempFileName already creates an empty file, so the copy has to overwrite it.
			string tempFile = Path.GetTempFileName();
			File.Copy(exeToRun, tempFile, true);
			if (!File.Exists(tempFile)) {
				MessageBox.Show("Updater wasn't able to start due to inability to write to temp folder.", "Failure");
				return null;
			}
			return ExecuteProcess(tempFile, argument);
		}

		/// <summary>
		/// With UseShellExecute false the file is started directly as an executable, even though
		/// the temp copy keeps its temp-file name.
		/// </summary>
		private static Process ExecuteProcess(string executablePath, string arguments = "") {
			var info = new ProcessStartInfo(executablePath) {
				UseShellExecute = false,
				Arguments = arguments
			};

			return Process.Start(info);
		}
	}
}
