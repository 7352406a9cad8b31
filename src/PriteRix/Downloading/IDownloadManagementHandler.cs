using System;

namespace PriteRix.Downloading
{
    /// <summary>
    /// Asked after a failed download; setting retry makes DownloadManager reset the channel errors
    /// and try again (the partial file is resumed).
    /// </summary>
    public interface IDownloadManagementHandler
    {
        void OnDownloadError(Exception exception, ref bool retry);
    }
}
