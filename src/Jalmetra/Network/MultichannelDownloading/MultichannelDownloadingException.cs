/*
 * The failure of a whole download session; the cause is always passed as InnerException, because
 * this is the only constructor.
 */
using System;

namespace Jalmetra.Network.MultichannelDownloading
{
    /// <summary>
    /// A download session failed.
    /// </summary>
    public class MultichannelDownloadingException : MultichannelDownloaderException
    {
        public MultichannelDownloadingException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
