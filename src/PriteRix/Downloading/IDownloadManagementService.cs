/*
 * Declares size lookup, package and update downloads, and generic single-file and multi-file
 * downloads. Each download takes a two-long progress callback and a cancellation token.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Eft.Launcher.Services.BackendService;

namespace PriteRix.Downloading
{
    /// <summary>
    /// Downloads of one branch into the launcher's temp folder, over the channels of the settings.
    /// </summary>
    public interface IDownloadManagementService
    {
        Task<long> GetFileSizeAsync(string relativeUri, CancellationToken cancellationToken);

        /// <summary>
        /// GameUpdateService passes the returned string to zip extraction as the package file.
        /// </summary>
        Task<string> DownloadTheGamePackageAsync(GamePackageInfo gamePackageInfo, Action<long, long> onProgress,
            CancellationToken cancellationToken);

        Task<string[]> DownloadTheGameUpdatesAsync(IReadOnlyCollection<GameUpdateInfo> updates,
            Action<long, long> onProgress, CancellationToken cancellationToken);

        /// <summary>
        /// Both generic downloads default tryUseMetadata to false and redownloadIfExist to true.
        /// The multi-file call returns one string per specification entry.
        /// </summary>
        Task<string[]> DownloadFilesAsync(IReadOnlyList<(string DownloadUri, string DestinationPath)> downloadSpecification,
            Action<long, long> onProgress, bool tryUseMetadata = false, bool redownloadIfExist = true,
            CancellationToken cancellationToken = default);

        Task DownloadFileAsync(string relativeUri, string destinationPath, Action<long, long> onProgress,
            bool tryUseMetadata = false, bool redownloadIfExist = true, CancellationToken cancellationToken = default);
    }
}
