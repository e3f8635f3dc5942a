/*
 * Base for update handlers: subclasses implement PerformUnsafe, and Perform runs it, turns each
 * exception into a progress message and then sets IsComplete. Each handler creates one Downloader
 * and forwards its progress through UpdateProgress. Cancel sets IsCancelled and cancels the
 * download, and subclasses call CheckIfCancelled between steps.
 */
namespace ObnoRo.VersionManager
{
  using System;
  using System.Collections.Generic;

  using ObnoRo.Util;
  using ObnoRo.TA;

  public abstract class AbstractUpdateHandler : ICancellable
  {
    protected Downloader Downloader;

    protected abstract void PerformUnsafe();

    public event UpdageProgressDelegate UpdateProgress;

    protected AbstractUpdateHandler()
    {
      Downloader = new Downloader();
      Downloader.UpdateProgress += OnUpdateProgress;
    }

    protected void OnUpdateProgress(ProgressUpdateMessage msg, VerbosityLevelEnum verbosity = VerbosityLevelEnum.Normal)
    {
      UpdateProgress?.Invoke(msg, verbosity);
    }

    public bool IsComplete { get; private set; }

    public bool IsCancelled { get; private set; }

    protected Dictionary<string, List<string>> GetProducts()
    {
      return ProductsUtil.GetProducts(Downloader);
    }

    public void Cancel()
    {
      IsCancelled = true;
      Downloader.Cancel();
    }

    public void Perform()
    {
      try
      {
        PerformUnsafe();
      }
      catch (OperationCanceledException)
      {
        OnUpdateProgress("Operation cancelled by user.");
      }
      catch (DownloadFailedException ex)
      {
        // A download error raised after Cancel is reported as a cancellation rather than as a
        // failure.
        if (IsCancelled)
        {
          OnUpdateProgress("Operation cancelled by user.");
        }
        else
        {
          OnUpdateProgress("Download failed. " + ex.Message);
          var inner = ex.InnerException;
          // Reports each nested inner exception as its own message, type name first.
          while (inner != null)
          {
            OnUpdateProgress(inner.GetType().Name + ": " + inner.Message);
            inner = inner.InnerException;
          }
        }
      }
      catch (UserException ex)
      {
        OnUpdateProgress("Error: " + ex.Message);
      }
      catch (Exception ex)
      {
        OnUpdateProgress("Unexpected error: " + ex.Message);
      }
      finally
      {
        // Set on every exit path, so a caller polling IsComplete sees the end even after an error.
        IsComplete = true;
      }
    }

    protected void CheckIfCancelled()
    {
      if (IsCancelled)
        throw new OperationCanceledException();
    }
  }
}
