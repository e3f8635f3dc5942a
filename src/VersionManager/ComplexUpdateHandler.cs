/*
 * Installs or updates a product in an installation directory. PerformUnsafe fetches the products
 * list, makes sure the sync directory exists, records the product in the product file and picks
 * the product's directory list; for versioned products, that is the newest dated release the
 * licence's update-expiry date allows. UpdateListUtil then lists the entries, and each one is
 * handled by type: files are downloaded in place, directories arrive as zips in the sync directory
 * and are extracted, and removed files are deleted. Finally the running executable is copied into
 * the installation directory if it differs. Progress from the downloader, extractor and list
 * utility all flows out through UpdateProgress.
 */
namespace ObnoRo.VersionManager
{
  using System;
  using System.Collections.Generic;
  using System.IO;
  using System.Linq;
  using System.Reflection;
  using System.Windows;

  using ObnoRo.Util;
  using ObnoRo.Version;
  using ObnoRo.TA;

  using SharedAll.Util;

  public class ComplexUpdateHandler : AbstractUpdateHandler
  {
    private UpdateListUtil _updateListUtil;

    /// <summary>
    /// Files above 50 MiB (52,428,800 bytes) need the user's confirmation before download.
    /// </summary>
    public const int BigFileThreshold = 50 * 1024 * 1024;

    private InstallationPaths Paths { get; }

    public Product Product { get; }

    private ZipAarchiveExtractor Extractor = new ZipAarchiveExtractor();

    public ComplexUpdateHandler(Product product, string installationDirectory)
    {
      Product = product;
      Paths = new InstallationPaths(installationDirectory);
      _updateListUtil = new UpdateListUtil(Paths, Downloader);
      Extractor.UpdateProgress += OnUpdateProgress;
      _updateListUtil.UpdateProgress += OnUpdateProgress;
    }

    private BasicProduct InstalledProduct()
    {
      return BasicProduct.InstalledProduct(Paths);
    }

    private void WriteProductName()
    {
      if (File.Exists(Paths.ProductFile))
      {
        var prevProduct = InstalledProduct();
        // Only a change of Family triggers the prompt; any answer but Yes aborts the update
        // through OperationCanceledException, which Perform reports as a user cancellation.
        if (prevProduct.Family != Product.Family)
        {
          var result = MessageBox.Show("You are trying to install " + Product.Name + " on the path where " + prevProduct.Name + " is already installed.\nContinue?",
                              "Update warning", MessageBoxButton.YesNoCancel, MessageBoxImage.Warning);
          if (result != MessageBoxResult.Yes)
            throw new OperationCanceledException();
        }
      }

      // The product file has three lines: code, name and family.
      File.WriteAllLines(Paths.ProductFile, new[] { Product.Code, Product.Name, Product.Family });
    }

    /// <summary>
    /// Keeps only the strings that TryParseDateIso accepts, each paired with its original text and
    /// sorted newest first; unparseable strings are dropped without notice.
    /// </summary>
    static List<(DateTime, string)> GetDates(List<string> listOfStringDates)
    {
      var tuples = new List<(DateTime, string)>();
      foreach (var stringDate in listOfStringDates)
      {
        DateTime date;
        if (TurboActivate.TryParseDateIso(stringDate, out date))
          tuples.Add((date, stringDate));
      }
      return tuples.OrderByDescending(x => x.Item1).ToList();
    }
 
    public static bool TryListDirectories(Dictionary<string, List<string>> productsList, Product product, out List<string> directories, UpdageProgressDelegate OnUpdateProgress)
    {
      // Determine if product has version features.
      if (product.ProductKind.HasFlag(ProductKindEnumFlag.HasVersionFeature))
      {
        // Versioned products list their release dates under "<Code>_VERSIONS" and each release's
        // directories under "<Code>_<date string>".
        var productVersionsNodeName = product.Code + "_VERSIONS";

        if (!productsList.ContainsKey(productVersionsNodeName))
        {
          OnUpdateProgress("Missing versioned entry for " + product.Code, ObnoRo.Util.VerbosityLevelEnum.Verbose);
          directories = null;
          return false;
        }

        var dates = GetDates(productsList[productVersionsNodeName]);
        if (dates.Count == 0)
        {
          OnUpdateProgress("Missing list of versions " + product.Code, ObnoRo.Util.VerbosityLevelEnum.Verbose);

          directories = null;
          return false;
        }
        TurboActivate.LoadTurboActivateLibrary();
        var _ = LicenceOperations.IsProductRegistered(product);
        List<string> errors;

        DateTime versionUpdatesExpireAt;
        // Checking if Version Updates Expiration date is NOT expired.
        var is_VERSION_FLAG_NOT_SUPPORTED = TurboActivate.IsActivatedAndDateFeature(product.GUID, out errors, out versionUpdatesExpireAt);
        // dates[0] is the newest release; if it falls after the expiry date, the user is told that
        // a newer update exists which the licence doesn't cover.
        if (dates[0].Item1 > versionUpdatesExpireAt)
        {
          OnUpdateProgress("License updates expired on " + versionUpdatesExpireAt.ToString("yyyy-MM-dd") + ". There is a newer update that can't be downloaded without renewing the licence.", VerbosityLevelEnum.Normal);
        }

        // Picks the newest release not later than the expiry. For example, with releases A and B,
        // A later than B and the expiry between them, B is used. First throws
        // InvalidOperationException if every release is after the expiry.
        var dateTuple = dates.First(x => x.Item1 <= versionUpdatesExpireAt);

        OnUpdateProgress("Checking updates for version " + dateTuple.Item2, VerbosityLevelEnum.Verbose);
        // A false result from the date-feature check aborts with the collected error messages
        // joined by newlines.
        if (!is_VERSION_FLAG_NOT_SUPPORTED)
          throw new Exception("Error checking date feature:\n" + String.Join("\n", errors));

        // The indexer throws KeyNotFoundException if the chosen release has no directory entry.
        directories = productsList[product.Code + "_" + dateTuple.Item2];
        return true;
      }
      
      // Unversioned products look up their directories directly under the product code; false
      // means an unknown product.
      return productsList.TryGetValue(product.Code, out directories);
    }

    protected override void PerformUnsafe()
    {
      Dictionary<string, List<string>> currentVersion;
      try
      {
        // The known fetch failures are mapped to UserException so that Perform shows a readable
        // message.
        currentVersion = GetProducts();
      }
      catch (InvalidURLException)
      {
        throw new UserException("Invalid hosting URL.");
      }
      catch (DownloadFailedException)
      {
        throw new UserException("Download failed. Most likely our server is down. Please try again later.");
      }
      catch (ProductsJSONParser.JSONParseException)
      {
        throw new UserException("Can't get products info from our server. Please try again later.");
      }

      // Directory zips are downloaded into the sync directory (see ProcessEntry), so it must exist
      // before any entry is processed.
      if (!Directory.Exists(Paths.SyncDirectory))
      {
        OnUpdateProgress("Create Sync directory.", VerbosityLevelEnum.Verbose);
        try
        {
          DirectoryUtil.CreateDirectory(Paths.SyncDirectory);
        }
        catch (DirectoryCreationException e)
        {
          throw new Exception("Couldn't create a folder in installation directory. " + e.Message);
        }
      }

      CheckIfCancelled();

      WriteProductName();

      List<string> productDirectories;
      if (TryListDirectories(currentVersion, Product, out productDirectories, OnUpdateProgress))
      {
        OnUpdateProgress("Recognized known product " + Product.Code, VerbosityLevelEnum.Verbose);

        var updates = _updateListUtil.ListUpdates(productDirectories);

        if (updates.Count > 0)
        {
          OnUpdateProgress("Start update.", VerbosityLevelEnum.Verbose);
          DownloadProductDirectory(updates);
          OnUpdateProgress("Update complete!");
        }
        else
        {
          OnUpdateProgress("Installation is already up to date!");
        }

        // Runs whether or not anything was updated, but not for an unknown product.
        UpdateUpdater();
      }
      else
      {
        OnUpdateProgress("Unknown product!");
      }
    }

    private void DownloadProductDirectory(IEnumerable<ProductUpdateEntry> entries)
    {
      foreach (var entry in entries)
      {
        ProcessEntry(entry);
      }
    }

    private void ProcessEntry(ProductUpdateEntry productEntry)
    {
      var productDirectory = productEntry.ProductDirectory;
      var entry = productEntry.UpdateEntry;

      // Dispatches on the entry's runtime type (file, directory or removed file); any other type
      // throws.
      var file = entry as IFileUpdateEntry;
      if (file != null)
      {
        // ShouldUpdate decides whether action is needed and supplies the progress text, which is
        // reported either way.
        var entryInfo = _updateListUtil.ShouldUpdate(entry);
        OnUpdateProgress(entryInfo.ProgressMessage);

        if (entryInfo.IsActionNeeded)
        {
          var url = UpdateEntryUtil.GetFileDownloadURL(productDirectory, file);

          var targetLocation = Path.Combine(Paths.InstallationDirectory, file.LocalFileName);

          string parentDirectory = Path.GetDirectoryName(targetLocation);
          // Creates missing parent folders so nested files can be written.
          if (!Directory.Exists(parentDirectory))
          {
            DirectoryUtil.CreateDirectory(parentDirectory);
          }

          // The prompt is shown only for files over BigFileThreshold; declining cancels the whole
          // update, not just this file.
          if (file.FileSize > BigFileThreshold && !IsOkToDownloadBigFile(file.FileSize))
          {
            throw new OperationCanceledException("Can't download big file");
          }
          Downloader.DownloadFile(url, targetLocation, "Downloading " + file.LocalFileName + "...", 0, 0);
        }
      }
      else
      {
        var directory = entry as DirectoryUpdateEntry;
        if (directory != null)
        {
          var entryInfo = _updateListUtil.ShouldUpdate(directory);
          OnUpdateProgress(entryInfo.ProgressMessage);

          if (entryInfo.IsActionNeeded)
          {
            var url = UpdateEntryUtil.GetFileDownloadURL(productDirectory, directory);
            // The zip is named after the directory and kept in the sync directory; its contents go
            // into the matching folder under the installation directory.
            var zipTargetFile = Path.Combine(Paths.SyncDirectory, directory.DirectoryName + ".zip");
            var directoryTargetLocation = Path.Combine(Paths.InstallationDirectory, directory.DirectoryName);
            Downloader.DownloadFile(url, zipTargetFile, "Downloading " + directory.DirectoryName + "...", 0, 0);
            Extractor.Extract(zipTargetFile, directoryTargetLocation);
          }
        }
        else
        {
          var removedFile = entry as RemovedFileEntry;
          if (removedFile != null)
          {
            var entryInfo = _updateListUtil.ShouldUpdate(removedFile);
            OnUpdateProgress(entryInfo.ProgressMessage);
            if (entryInfo.IsActionNeeded)
            {
              // FileName is relative to the installation directory.
              File.Delete(Path.Combine(Paths.InstallationDirectory, removedFile.FileName));
            }
          }
          else
          {
            throw new Exception("Not implemented entry type");
          }
        }
      }
    }

    private void UpdateUpdater()
    {
      // The running executable is the source, and it is copied over the installed one only when
      // FileUtil.AreTwoFilesIdentical reports a difference.
      string srcLocation = Assembly.GetExecutingAssembly().Location;
      string destLocation = Path.Combine(Paths.InstallationDirectory, App.AppFileName);
      if (!FileUtil.AreTwoFilesIdentical(srcLocation, destLocation))
        try
        {
          File.Copy(srcLocation, destLocation, true);
          OnUpdateProgress("Updater copied to destination directory!", VerbosityLevelEnum.Verbose);
        }
        catch (Exception)
        {
          // A copy failure is reported, but the update still counts as finished.
          OnUpdateProgress("Failed to copy updater to destination directory!", VerbosityLevelEnum.Normal);
        }
    }

    private bool IsOkToDownloadBigFile(long size)
    {
      var humanReadableSize = FileSizeUtil.HumanReadableSizeWords(size);
      string prompt = "You are about to download a large file (" + humanReadableSize + ").\n"
                    + "Do you want to continue?";
      const string WarningCaption = "Warning, large file download";
      const MessageBoxButton Buttons = MessageBoxButton.YesNoCancel;
      const MessageBoxImage Icon = MessageBoxImage.Warning;
      // Only an explicit Yes allows the download; No, Cancel or closing the dialog returns false.
      if (MessageBox.Show(prompt, WarningCaption, Buttons, Icon) == MessageBoxResult.Yes)
      {
        return true;
      }
      return false;
    }
  }
}
