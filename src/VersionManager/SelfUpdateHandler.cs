/*
 * Updates the updater executable itself, outside the regular Perform path, where PerformUnsafe
 * just throws. InitializeLinks downloads the Updater manifest from UpdaterLinks.Hosting and caches
 * the URLs of the executable and its version file. CheckForNewUpdaterVersion stores the remote
 * version and sets ShouldUpdate when that version is newer than the running assembly's
 * ProductVersion. PerformWithResult then downloads the executable to App.AppFileName in the
 * current directory, and CheckSelfUpdateSuccessful verifies it against the stored remote version,
 * so CheckForNewUpdaterVersion has to run first. Failures come back as PerformResultStatus values
 * built from the collected exception messages, not as exceptions.
 */
namespace ObnoRo.VersionManager
{
  using System;
  using System.Collections.Generic;
  using System.Linq;
  using System.IO;
  using System.Diagnostics;
  using System.Reflection;

  using Downloader = ObnoRo.Util.Downloader;
  using FileUpdateEntry = ObnoRo.Util.FileUpdateEntry;
  using UpdateEntry = ObnoRo.Util.UpdateEntry;
  using VerbosityLevelEnum = ObnoRo.Util.VerbosityLevelEnum;
  using App = ObnoRo.App;

  public class SelfUpdateHandler : AbstractUpdateHandler
  {
    public class PerformResultStatus
    {
      public bool IsOK { get;  }
      public string ErrorMessage { get; }

      private PerformResultStatus(bool isOk, string errorMessage)
      {
        IsOK = isOk;
        ErrorMessage = errorMessage;
      }

      public static PerformResultStatus Fail(string message)
      {
        return new PerformResultStatus(false, message);
      }

      /// <summary>
      /// Shared success instance with an empty message.
      /// </summary>
      public static PerformResultStatus OK = new PerformResultStatus(true, "");
    }

    public bool ShouldUpdate = false;
    private string _updaterFile;
    private string _updaterVersionFile;
    private string _remoteVersion;

    private void InitializeLinks()
    {
      // Links are fetched once per handler, and later calls reuse them.
      if (_updaterFile != null && _updaterVersionFile != null)
      {
        return;
      }

      string updaterVersionlinks = Downloader.DownloadText(UpdaterLinks.Hosting + "/Updater/files.txt", "Listing download entries for Updater", VerbosityLevelEnum.Verbose);
      var lines = EltaNor.Util.StringUtil.SplitIntoLines(updaterVersionlinks);
      var updaterManifest = UpdateEntry.ParseLines(lines);
      // Only the executable and its ".version" entry are taken from the manifest; all other
      // entries are ignored.
      foreach (var file in updaterManifest.OfType<FileUpdateEntry>())
      {
        if (file.LocalFileName == "ObnoRo.exe")
        {
          _updaterFile = Util.UpdateEntryUtil.GetFileDownloadURL("Updater", file);
        }
        
        if (file.LocalFileName == "ObnoRo.exe.version")
        {
          _updaterVersionFile = Util.UpdateEntryUtil.GetFileDownloadURL("Updater", file);
        }
      }

      // Both URLs must be found, otherwise InternalUpdaterException is thrown.
      if (_updaterFile == null)
      {
        throw new InternalUpdaterException("Can't find the updater file on a remote server.");
      }

      if (_updaterVersionFile == null)
      {
        throw new InternalUpdaterException("Can't find the updater version file on a remote server.");
      }
    }

    public void CheckForNewUpdaterVersion()
    {
      _remoteVersion = GetUpdaterVersion();
      if (_remoteVersion == null)
      {
        throw new DownloadFailedException("Can't run updater. Can't download the remote updater version file.", _updaterVersionFile);
      }
      string local = GetLocalUpdaterVersion();
      // ShouldUpdate is only set to true here and is never reset.
      if (FileHandlerUtils.CompareVersion(_remoteVersion, local) > 0)
        ShouldUpdate = true;
    }

    private string GetUpdaterVersion()
    {
      InitializeLinks();

      return Downloader.DownloadText(_updaterVersionFile, "ObnoRo version file", VerbosityLevelEnum.Verbose);
    }

    public static string GetLocalUpdaterVersion()
    {
      return FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).ProductVersion;
    }

    public string GetUpdaterPathAfterUpdate()
    {
      // Resolved against the process's current directory, not the assembly's location.
      return Path.GetFullPath(App.AppFileName);
    }

    protected override void PerformUnsafe()
    {
      throw new Exception("SelfUpdateHandler should not run via regular execution path.");
    }

    private string CollectExceptionMessages(Exception x)
    {
      var strings = new List<string>();
      while (x != null)
      {
        // Walks the inner-exception chain, one entry per level: download failures keep their
        // message, web and I/O errors get short fixed texts or prefixes, and anything else gets
        // its message plus its type name.
        if (x is DownloadFailedException)
        {
          strings.Add(x.Message);
        }
        else if (x is System.Net.WebException)
        {
          strings.Add("WebClient problem.");
        }
        else if (x is System.IO.IOException)
        {
          strings.Add("I/O Error: " + x.Message);
        }
        else if (x is AggregateException)
        {
          // Each inner exception of an aggregate is expanded recursively, and the walk stops there
          // instead of following InnerException.
          var aggregateException = (AggregateException)x;
          foreach (var inner in aggregateException.InnerExceptions)
          {
            strings.Add(CollectExceptionMessages(inner));
          }
          break;
        }
        else
        {
          strings.Add(x.Message + ":" + x.GetType()?.ToString());
        }
        x = x.InnerException;
      }
      return string.Join(Environment.NewLine, strings);
    }

    public PerformResultStatus CheckSelfUpdateSuccessful()
    {
      string path = GetUpdaterPathAfterUpdate();

      if (!File.Exists(path))
      {
        return PerformResultStatus.Fail("The ObnoRo file doesn't exist!");
      }

      string verAfterUpdate = FileVersionInfo.GetVersionInfo(path).ProductVersion;

      // The downloaded file's version must equal the remote version fetched earlier and, below,
      // must also be newer than the running assembly's version.
      if (FileHandlerUtils.CompareVersion(verAfterUpdate, _remoteVersion) != 0)
      {
        return PerformResultStatus.Fail("After self-update local version is incorrect. It's " + verAfterUpdate + " but should be " + _remoteVersion);
      }

      string local = GetLocalUpdaterVersion();
      int cmp = FileHandlerUtils.CompareVersion(verAfterUpdate, local);
      if (cmp > 0)
      {
        return PerformResultStatus.OK;
      }

      return PerformResultStatus.Fail("After self-update local version is not newer as before. It's " + verAfterUpdate + " and it was" + local);
    }

    public PerformResultStatus PerformWithResult()
    {
      try
      {
        InitializeLinks();
      }
      catch (Exception x)
      {
        return PerformResultStatus.Fail("SelfUpdate step 1 failed - collecting links." + Environment.NewLine + CollectExceptionMessages(x));
      }
      try
      {
        // Writes over whatever file sits at the path from GetUpdaterPathAfterUpdate.
        Downloader.DownloadFile(_updaterFile, GetUpdaterPathAfterUpdate(), "Updater", 5, 500);
      }
      catch (Exception x)
      {
        return PerformResultStatus.Fail("SelfUpdate step 2 failed - downloading ObnoRo." + Environment.NewLine + CollectExceptionMessages(x));
      }


      // A successful download still yields a failure if either version check doesn't pass.
      return CheckSelfUpdateSuccessful();
    }
  }
}
