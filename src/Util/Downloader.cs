/*
 * Downloads text or files through a WebClientWithProgress and forwards its progress messages to
 * the UpdateProgress event. The active client is kept in a field under a lock on this object, so
 * Cancel can stop the current transfer from another thread. Each download clears the field when it
 * ends. DownloadFile can retry failed attempts, but after Cancel sets the flag, failures propagate
 * instead of being retried.
 */
using ObnoRo.VersionManager;
using System;
using System.Threading;

namespace ObnoRo.Util
{
	public class Downloader : ICancellable
	{

		public event UpdageProgressDelegate UpdateProgress;
		private WebClientWithProgress _currentClient = null;
		private bool _cancelled = false;

		private void OnUpdateProgress(ProgressUpdateMessage msg, VerbosityLevelEnum verbosity = VerbosityLevelEnum.Normal)
		{
			if (UpdateProgress != null)
				UpdateProgress(msg, verbosity);
		}

		public string DownloadText(string url, string title, VerbosityLevelEnum verbosity)
		{
			Uri uri;
			if (!Uri.TryCreate(url, UriKind.Absolute, out uri))
				throw new VersionManager.InvalidURLException();

			try
			{
				lock (this)
				{
					_currentClient = new WebClientWithProgress(title, verbosity);
				}
				_currentClient.UpdateProgress += OnUpdateProgress;
				return _currentClient.DownloadString(url);
			}
			catch (Exception ex)
			{
				// Every failure, cancellation included, is rethrown wrapped with the title and
				// URL.
				throw new VersionManager.DownloadFailedException("Failed to download file (" + title + ")", url, ex);
			}
			finally
			{
				lock (this)
				{
					_currentClient = null;
				}
			}
		}

		public void DownloadFile(string link, string file, string title, int retryCount = 0, int retryTimeout = 0)
		{
			Uri uri;
			if (!Uri.TryCreate(link, UriKind.Absolute, out uri))
				throw new VersionManager.InvalidURLException();

			// The flag is reset here so that a Cancel from an earlier call does not stop retries
			// in this one.
			_cancelled = false;
			Action tryDownload = () =>
			{
				lock (this)
				{
					_currentClient = new WebClientWithProgress(title, VerbosityLevelEnum.Normal);
				}
				_currentClient.UpdateProgress += OnUpdateProgress;
				_currentClient.DownloadFile(link, file);
			};

			try
			{
				// retryCount is the number of attempts allowed to fail quietly, each followed by a
				// sleep of retryTimeout milliseconds. The attempt after the loop lets its
				// exception escape, so a retryCount of 2 gives up to three attempts.
				while(retryCount > 0)
				{
					retryCount--;
					try
					{
						tryDownload();
						return;
					}
					// A cancelled attempt is not retried.
					catch (Exception) when (!_cancelled)
					{
						Thread.Sleep(retryTimeout);
					}
				}
				tryDownload();
			}
			finally
			{
				lock (this)
				{
					_currentClient = null;
				}
			}
		}

		/// <summary>
		/// The flag is set before the client is stopped, so the exception from the cancelled
		/// attempt skips the retry filter.
		/// </summary>
		public void Cancel()
		{
			lock (this)
			{
				_cancelled = true;
				if (_currentClient != null)
					_currentClient.CancelCurrentDownload();
			}
		}

	}
}
