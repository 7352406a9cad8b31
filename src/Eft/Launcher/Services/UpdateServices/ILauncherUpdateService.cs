using System;
using System.Threading;
using System.Threading.Tasks;
using Eft.Launcher.Services.BackendService;

namespace Eft.Launcher.Services.UpdateServices
{
    /// <summary>
    /// The launcher's own update: the distrib the launcher backend names, downloaded and started when it is newer.
    /// </summary>
    public interface ILauncherUpdateService
    {
        /// <summary>
        /// The launcher backend's distrib when its version is newer than the running launcher's, else null.
        /// </summary>
        Task<LauncherDistribResponseData> CheckForUpdate(CancellationToken cancellationToken = default);

        /// <summary>
        /// Downloads the distrib into the launcher temp folder and checks its MD5 hash; a file that fails is not kept.
        /// </summary>
        Task<string> DownloadUpdate(LauncherDistribResponseData distrib, Action<long, long> onProgress,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Starts the downloaded distrib; the launcher exits after it.
        /// </summary>
        void StartUpdate(string distribFilePath);
    }
}
