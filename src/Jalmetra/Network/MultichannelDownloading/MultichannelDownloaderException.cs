using System;

namespace Jalmetra.Network.MultichannelDownloading
{
    /// <summary>
    /// Base of the downloader's failures; DownloadManager asks its handler whether to retry on it.
    /// </summary>
    public class MultichannelDownloaderException : Exception
    {
        public MultichannelDownloaderException(string message) : base(message)
        {
        }

        public MultichannelDownloaderException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
