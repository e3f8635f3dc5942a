namespace ObnoRo.VersionManager
{
  using System.Net;
  using System;

  using SharedAll.Util;

  using ObnoRo.Util;

  /// <summary>
  /// Wraps a WebClient with blocking calls that report progress. Completion and size state are
  /// shared fields, so only one download should run at a time.
  /// </summary>
  public class WebClientWithProgress
  {
    public event UpdageProgressDelegate UpdateProgress;

    private void OnUpdateProgress(ProgressUpdateMessage msg)
    {
      UpdateProgress?.Invoke(msg, _verbosity);
    }

    private DateTime _lastProgressUpdateTimestamp = DateTime.MinValue;

    private string _title;
    private WebClient _client;

    public long downloadTotalSize;
    private bool _completed;

    private VerbosityLevelEnum _verbosity;

    /// <summary>
    /// Downloader that provides a nice progress bar, and an option to cancel during download
    /// </summary>
    /// <param name="title">The base title on which the progress bar is appended</param>
    public WebClientWithProgress(string title, VerbosityLevelEnum verbosity)
    {
      _title = title;
      _client = new WebClient();
      _client.DownloadProgressChanged += Client_DownloadProgressChanged;
      _client.DownloadFileCompleted += Client_DownloadCompleted;
      _client.DownloadStringCompleted += Client_DownloadCompleted;
      _verbosity = verbosity;
    }

    /// <summary>
    /// Downloads the given uri into a string and shows a progress bar
    /// </summary>
    /// <param name="uri">Address to download from</param>
    public string DownloadString(string uri)
    {
      // Reset so that progress from this download is reported again after an earlier one
      // completed.
      _completed = false;
      OnUpdateProgress(_title + " download started.");
      var task = _client.DownloadStringTaskAsync(uri);
      try
      {
        // If the task faults, the exception thrown in finally replaces the AggregateException from
        // Wait.
        task.Wait();
      }
      finally
      {
        if (task.IsFaulted)
          throw new DownloadFailedException("Download faulted (" + _title + ")", uri, task.Exception);
      }

      return task.Result;
    }

    /// <summary>
    /// Downloads the given uri into a file and shows a progress bar
    /// </summary>
    /// <param name="uri">Address to download from</param>
    /// <param name="filename">Path to download to</param>
    public void DownloadFile(string uri, string filename)
    {
      _completed = false;
      OnUpdateProgress(_title + " download started.");
      var task = _client.DownloadFileTaskAsync(uri, filename);
      try
      {
        task.Wait();
      }
      finally
      {
        // A cancellation from CancelCurrentDownload ends here as DownloadFailedException; callers
        // tell it apart by their own cancelled flag.
        if (task.IsCanceled)
          throw new DownloadFailedException("Download cancelled " + _title, uri);
        if (task.IsFaulted)
          throw new DownloadFailedException("Download failed " + _title, uri, task.Exception);
      }
    }

    /// <summary>
    /// Cancels the current download progress, if any.
    /// </summary>
    public void CancelCurrentDownload()
    {
      _client.CancelAsync();
    }

    private void Client_DownloadCompleted(object sender, System.ComponentModel.AsyncCompletedEventArgs e)
    {
      _completed = true;
      // A failed or cancelled download is reported by the exception that its caller throws.
      if (e.Cancelled || e.Error != null)
        return;
      if (downloadTotalSize > 0)
      { 
        OnUpdateProgress(ProgressUpdateMessage.Overwrite(_title + " Completed " + FileSizeUtil.HumanReadableSizeWords(downloadTotalSize) + "."));
      } 
      else
      {
        OnUpdateProgress(ProgressUpdateMessage.Overwrite(_title + " Completed."));
      }
      // Cleared so the next completion message does not show this download's size.
      downloadTotalSize = 0;
    }

    private void Client_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
    {
      // Progress events can arrive after completion; dropping them keeps the Completed line from
      // being overwritten.
      if (_completed)
        return;

      var now = DateTime.Now;
      // At most one message per 0.25 s; an event 0.1 s after the last one is dropped.
      if (now - TimeSpan.FromSeconds(0.25) < _lastProgressUpdateTimestamp)
        return;
      _lastProgressUpdateTimestamp = now;
      OnUpdateProgress(ProgressUpdateMessage.Overwrite(_title + " " + ProgressString(e.BytesReceived, e.TotalBytesToReceive)));
    }

    private string ProgressString(long rcv, long tot)
    {
      // Kept for the completion message; WebClient reports -1 when the size is unknown, so the
      // total is not shown.
      downloadTotalSize = tot;
      if (tot > 0)
      {
        // Per-mille integer math gives one decimal: 1,234 of 10,000 bytes gives 123, shown as
        // "12.3%".
        long tenTimes = rcv * 1000 / tot;
        string percentage = tenTimes / 10 + "." + tenTimes % 10 + "%";
        return FileSizeUtil.HumanReadableSizeWords(rcv) + " out of " + FileSizeUtil.HumanReadableSizeWords(tot) + " (" + percentage + ")";
      }

      return FileSizeUtil.HumanReadableSizeWords(rcv);
    }
  }
}
