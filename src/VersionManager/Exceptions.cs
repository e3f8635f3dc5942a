/*
 * Defines version-manager exceptions: an invalid-URL error with no message, a download failure
 * that carries its URL, and an internal error carrying only a message.
 */
using System;

namespace ObnoRo.VersionManager
{
    public class InvalidURLException : Exception
    {
        public InvalidURLException()
        {
        }
        
    }
    public class DownloadFailedException : Exception
    {
        public string DownloadedURL { get; set; }

        public DownloadFailedException(string message, string url) : base(message)
        {
            DownloadedURL = url;
        }
        /// <summary>
        /// Keeps the causing exception as InnerException alongside the URL.
        /// </summary>
        public DownloadFailedException(string message, string url, Exception x) : base(message, x)
        {
            DownloadedURL = url;
        }
    }

    public class InternalUpdaterException : Exception
    {
        public InternalUpdaterException(string message) : base(message)
        {
        }
    }
}
