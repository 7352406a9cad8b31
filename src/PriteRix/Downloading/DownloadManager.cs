/*
 * Downloads game packages, update files and arbitrary files, and clears the launcher temp
 * directory when the branch reports installation or game-state events. Every download passes
 * through the private DownloadFileAsync. It writes to a hashed ".temp" file in the temp directory
 * and then moves that file to its destination. All calls share a semaphore that caps concurrent
 * downloads and a dictionary keyed by destination path, so only one caller downloads a given path
 * at a time. The handlers hooked up in the constructor delete temp files whose names start with
 * "<game>.<branch>.".
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using PriteRix.Utils;
using Jalmetra.Network.MultichannelDownloading;
using Eft.Launcher;
using Eft.Launcher.Services.BackendService;
using Eft.Launcher.Services.GameService;
using Eft.Launcher.Services.SettingsService;
using Eft.Launcher.Services.UpdateServices;
using Microsoft.Extensions.Logging;

namespace PriteRix.Downloading
{
    class DownloadManager : IDownloadManagementService
    {
        /// <summary>
        /// Shared by every caller of this instance, so separate public calls compete for the same
        /// three slots.
        /// </summary>
        private const int MaxParallelDownloads = 3;
        private const string BsgpExtension = ".bsgp";
        private const string BsguExtension = ".bsgu";
        private const string McdExtension = ".mcd";

        private readonly Branch _branch;
        private readonly IDownloadManagementHandler _downloadManagementHandler;
        private readonly ISettingsService _settingsService;
        private readonly IFileManager _fileManager;
        private readonly IMultichannelDownloaderFactory _multichannelDownloaderFactory;
        private readonly Eft.Launcher.Utils _utils;
        private readonly ILogger _logger;

        /// <summary>
        /// Maps a destination path to the task downloading it. The value stays null from the moment
        /// a caller claims the path until its download task starts.
        /// </summary>
        private readonly ConcurrentDictionary<string, Task> _activeDownloads
            = new ConcurrentDictionary<string, Task>();
        /// <summary>
        /// Handed to each ProgressTracker to set how often combined progress is reported.
        /// </summary>
        private readonly TimeSpan _progressInterval;

        private readonly SemaphoreSlim _parallelFileDownloadsSemaphore = new SemaphoreSlim(MaxParallelDownloads);

        public DownloadManager(Branch branch, IDownloadManagementHandler downloadManagementHandler,
            ISettingsService settingsService, IFileManager fileManager,
            IMultichannelDownloaderFactory multichannelDownloaderFactory,
            MultichannelDownloaderOptions multichannelDownloaderOptions,
            Eft.Launcher.Utils utils,
            ILogger<DownloadManager> logger)
        {
            _branch = branch;
            _downloadManagementHandler = downloadManagementHandler;
            _settingsService = settingsService;
            _fileManager = fileManager;
            _multichannelDownloaderFactory = multichannelDownloaderFactory;
            _progressInterval = TimeSpan.FromMilliseconds(multichannelDownloaderOptions.ProgressIntervalMs);
            _utils = utils;
            _logger = logger;

            // From here on, cleanup runs whenever these branch events fire for as long as this
            // object receives them.
            _branch.GameUpdateService.OnInstallationCompleted += OnGameInstallationCompleted;
            _branch.GameUpdateService.OnInstallationStarted += OnGameInstallationStarted;
            _branch.GameUpdateService.OnUpdateCompleted += OnGameUpdateCompleted;
            _branch.GameService.OnGameStateChanged += OnGameStateChanged;
        }

        /// <summary>
        /// Creates a downloader only for this size query and disposes it when the query ends.
        /// </summary>
        public async Task<long> GetFileSizeAsync(string relativeUri, CancellationToken cancellationToken)
        {
            using (var downloader = _multichannelDownloaderFactory
                .Create(_settingsService.ChannelSettings))
            {
                return await downloader.GetFileSizeAsync(relativeUri, cancellationToken);
            }
        }

        /// <summary>
        /// For game "G", branch "live" and version text "1.2", the file is
        /// "&lt;temp&gt;/G.live.1.2.bsgp". Because redownloadIfExist is false, an existing file
        /// there is reused, and this path skips the ".mcd" staging step.
        /// </summary>
        public async Task<string> DownloadTheGamePackageAsync(GamePackageInfo gamePackageInfo,
            Action<long, long> onProgress,
            CancellationToken cancellationToken)
        {
            string destinationPath = Path.Combine(_settingsService.LauncherTempDir,
                $"{_branch.Game.Name}.{_branch.Name}.{gamePackageInfo.Version}{BsgpExtension}");
            using (var downloader = _multichannelDownloaderFactory
                .Create(_settingsService.ChannelSettings))
            {
                await DownloadFileAsync(gamePackageInfo.DownloadUri, destinationPath, downloader, onProgress,
                    true,
                    false,
                    cancellationToken);
            }

            return destinationPath;
        }

        /// <summary>
        /// Each update becomes "&lt;game&gt;.&lt;branch&gt;.&lt;from&gt;-&lt;to&gt;.bsgu" in the
        /// temp directory. For example, "G.live.1.2-1.3.bsgu".
        /// </summary>
        public Task<string[]> DownloadTheGameUpdatesAsync(IReadOnlyCollection<GameUpdateInfo> updates,
            Action<long, long> onProgress, CancellationToken cancellationToken)
        {
            (string DownloadUri, string DestinationPath)[] downloadSpecification = updates.Select(
                    u =>
                    {
                        var name = $"{_branch.Game.Name}.{_branch.Name}.{u.FromVersion}-{u.Version}{BsguExtension}";
                        var path = Path.Combine(_settingsService.LauncherTempDir, name);
                        return (u.DownloadUri, path);
                    })
                .ToArray();
            return DownloadFilesAsync(downloadSpecification, onProgress,
                true, false,
                cancellationToken);
        }
        
        /// <summary>
        /// Files download one after another in list order while their sizes are fetched in parallel
        /// for progress totals. The result holds the destination paths in input order.
        /// </summary>
        public async Task<string[]> DownloadFilesAsync(
            IReadOnlyList<(string DownloadUri, string DestinationPath)> downloadSpecification,
            Action<long, long> onProgress,
            bool tryUseMetadata = false, bool redownloadIfExist = true,
            CancellationToken cancellationToken = default
            )
        {
            if (downloadSpecification == null)
                throw new ArgumentNullException(nameof(downloadSpecification));

            using (var downloader = _multichannelDownloaderFactory
                .Create(_settingsService.ChannelSettings))
            using (var progressTracker = new ProgressTracker(onProgress, downloadSpecification.Count, _progressInterval))
            {
                // This is async void, so the caller cannot observe its exceptions and every
                // failure is handled here. ObjectDisposedException covers a size request that ends
                // after the using block has disposed the downloader or tracker.
                async void PrefetchFile(int i)
                {
                    var downloadInfo = downloadSpecification[i];
                    try
                    {
                        long fileSize = await downloader.GetFileSizeAsync(downloadInfo.DownloadUri, cancellationToken);

                        progressTracker.SetFileSize(i, fileSize);
                    }
                    catch (ObjectDisposedException)
                    {
                    }
                    catch (OperationCanceledException)
                    {
                    }
                    catch (Exception exception)
                    {
                        _logger.LogError(exception, "An exception was thrown while prefetching file size for {Uri}", downloadInfo.DownloadUri);
                    }
                }

                progressTracker.Start();

                cancellationToken.ThrowIfCancellationRequested();
                // Parallel.For returns as soon as each PrefetchFile reaches its first await. The
                // size requests then keep running alongside the downloads below.
                Parallel.For(0, downloadSpecification.Count, new ParallelOptions{CancellationToken = cancellationToken}, PrefetchFile);

                for (int index = 0; index < downloadSpecification.Count; index++)
                {
                    var file = downloadSpecification[index];
                    // Each file reports through its own handler so the tracker can merge per-file
                    // progress into one total.
                    Action<long, long> onProgressProxy =
                        progressTracker.GetProgressHandlerForIndex(index);

                    await DownloadFileAsync(file.DownloadUri, file.DestinationPath, downloader, onProgressProxy,
                        tryUseMetadata,
                        redownloadIfExist,
                        cancellationToken);
                }

                // This is reached only when every file succeeded. An exception skips it, but
                // disposal still runs.
                progressTracker.Done();

                return downloadSpecification
                    .Select(s => s.DestinationPath)
                    .ToArray();
            }
        }

        /// <summary>
        /// Stages the download at destination + ".mcd" and then moves it over the destination. For
        /// example, "a/b.pak" is first written as "a/b.pak.mcd". A null or blank URI throws
        /// WrongUri.
        /// </summary>
        public async Task DownloadFileAsync(string relativeUri, string destinationPath,
            Action<long, long> onProgress,
            bool tryUseMetadata = false, bool redownloadIfExist = true,
            CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrWhiteSpace(relativeUri))
            {
                throw DownloadManagementServiceException.WrongUri(relativeUri);
            }

            string temporaryFilePath = destinationPath + McdExtension;

            // The inner download checks the ".mcd" path, so an existing destination is checked here.
            if (!redownloadIfExist && File.Exists(destinationPath))
            {
                long length = new FileInfo(destinationPath).Length;
                onProgress?.Invoke(length, length);
                return;
            }

            using (var downloader = _multichannelDownloaderFactory
                .Create(_settingsService.ChannelSettings))
            {
                await DownloadFileAsync(relativeUri, temporaryFilePath, downloader, onProgress,
                    tryUseMetadata,
                    redownloadIfExist,
                    cancellationToken);
            }

            // Overwrites any file already at the destination.
            _fileManager.Move(temporaryFilePath, destinationPath, true);
        }
        
        
        /// <summary>
        /// Holds the path claim and a semaphore slot for the whole download, retries through the
        /// handler, and moves the finished temp file to destinationPath.
        /// </summary>
        private async Task DownloadFileAsync(string relativeUri, string destinationPath,
            IMultichannelDownloader downloader,
            Action<long, long> onProgress,
            bool tryUseMetadata = false, bool redownloadIfExist = true,
            CancellationToken cancellationToken = default)
        {
            // A name such as ".bsgp" has no name part, so it gives an empty string and is
            // rejected.
            string originalFilename = Path.GetFileNameWithoutExtension(destinationPath);
            if (string.IsNullOrWhiteSpace(originalFilename))
            {
                throw DownloadManagementServiceException.WrongDestinationPath(destinationPath);
            }

            // The extension is kept so the temp file name still shows the file type.
            string extension = Path.GetExtension(destinationPath);
            
            string pathHash;
            // The SHA-1 of the full destination path, as 40 uppercase hex characters, keeps temp
            // names apart when two destinations share a file name.
            using (var sha1 = SHA1.Create())
            {
                byte[] encodedFilePath = Encoding.UTF8.GetBytes(destinationPath);
                byte[] hash = sha1.ComputeHash(encodedFilePath);
                var builder = new StringBuilder();
                foreach (byte b in hash)
                {
                    builder.Append(b.ToString("X2"));
                }

                pathHash = builder.ToString();
            }
            // The temp file is written here, so the directory must exist before the download
            // starts.
            Directory.CreateDirectory(_settingsService.LauncherTempDir);

            // The "<game>.<branch>." prefix lets Cleanup and IsCurrentGame find the temp file. It
            // is not added a second time if the name already has it.
            string filenameBase = _branch.Game.Name + "." + _branch.Name + ".";
            string filename =
                originalFilename.StartsWith(filenameBase) ? originalFilename : filenameBase + originalFilename;

            // For example, "x/G.live.1.2.bsgp" gives "<temp>/G.live.1.2.<hash>.bsgp.temp". From
            // the public overload, "y/data.bin.mcd" gives
            // "<temp>/G.live.data.bin.<hash>.mcd.temp".
            string temporaryFilePath = Path.Combine(
                                       _settingsService.LauncherTempDir, filename) + "." + pathHash + extension +
                                   ".temp";

            // Normalising separators makes "a/b" and "a\b" compete for the same dictionary key.
            destinationPath = destinationPath.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);

            // The wait sits outside the try so that a cancelled wait never reaches the finally and
            // never releases a slot it did not take. At most MaxParallelDownloads (3) downloads hold the
            // semaphore at once.
            await _parallelFileDownloadsSemaphore.WaitAsync(cancellationToken);
            bool isClaimed = false;
            try
            {
                // TryAdd with a null value claims the path. A losing caller awaits the owner's
                // task, or waits 100 ms if that task is not published yet, then tries again. An
                // owner task that faulted makes this await throw as well.
                while (!_activeDownloads.TryAdd(destinationPath, default))
                {
                    _logger.LogWarning("Trying to download a file {Uri}", destinationPath);

                    if (_activeDownloads.TryGetValue(destinationPath, out var otherDownloadTask))
                        await (otherDownloadTask ?? Task.Delay(100, cancellationToken));
                }
                isClaimed = true;

                // Checked again after the claim, because a download this caller waited for may
                // have just created the file.
                if (!redownloadIfExist && File.Exists(destinationPath))
                {
                    _logger.LogInformation("File {Path} already exist and will not be redownloaded",
                        destinationPath);

                    long length = new FileInfo(destinationPath).Length;
                    onProgress?.Invoke(length, length);
                }
                else
                {
                    // Each attempt clears retry first, so the loop repeats only when the error
                    // handler sets it back to true through the ref.
                    bool retry = true;
                    while (retry)
                    {
                        try
                        {
                            retry = false;

                            Task downloadTask = downloader.DownloadAsync(relativeUri,
                                temporaryFilePath, onProgress, tryUseMetadata,
                                cancellationToken);

                            // Publishing the task lets waiting callers await it rather than poll.
                            _activeDownloads[destinationPath] = downloadTask;

                            await downloadTask;
                        }
                        catch (MultichannelDownloaderException ex)
                        {
                            // The handler decides whether to retry. On a retry the downloader's
                            // error state is reset; otherwise the exception is rethrown unchanged.
                            _downloadManagementHandler.OnDownloadError(ex, ref retry);

                            _logger.LogInformation("Retrying {Retry} {Uri}",
                                retry ? "YES" : "NO", relativeUri);

                            if (retry) downloader.ResetErrors();
                            else throw;
                        }
                    }

                    // The temp file is moved only after a successful download, and it replaces any
                    // existing destination.
                    _fileManager.Move(temporaryFilePath, destinationPath, true);
                }
            }
            finally
            {
                // Removing the claim in finally frees the path for waiting callers even when the
                // download fails or is cancelled. A call that only waited leaves the owner's claim.
                if (isClaimed)
                    _activeDownloads.TryRemove(destinationPath, out _);
                _parallelFileDownloadsSemaphore.Release();
            }
        }

        /// <summary>
        /// Deletes every file in the temp directory whose name starts with the game and branch
        /// prefix, including partial ".temp" files, packages and updates.
        /// </summary>
        private void Cleanup()
        {
            Directory.CreateDirectory(_settingsService.LauncherTempDir);

            var paths = Directory.EnumerateFiles(_settingsService.LauncherTempDir)
                .Where(IsCurrentGame);
            
            _fileManager.Delete(paths);
        }

        private void OnGameInstallationCompleted(Branch branch, JalmetraVersion version,
            InstallationResult installationResult)
        {
            CleanupByInstallationResult(installationResult);
        }

        /// <summary>
        /// Deletes only ".bsgp" and ".bsgu" files whose version is below the one being installed.
        /// If the extracted versions for "G.live.1.3-1.4.bsgu" end with 1.4 and 1.5 is being
        /// installed, that file goes.
        /// </summary>
        private void OnGameInstallationStarted(JalmetraVersion version)
        {
            Directory.CreateDirectory(_settingsService.LauncherTempDir);

            foreach (string filePath in Directory.EnumerateFiles(_settingsService.LauncherTempDir)
                .Where(IsCurrentGame)
                .Where(fileName => fileName.EndsWith(BsgpExtension) || fileName.EndsWith(BsguExtension)))
            {
                var fileVersion = _utils.ExtractVersionsFromString(filePath).LastOrDefault();
                // A file with no extracted version yields default and is kept.
                if (fileVersion != default && fileVersion < version)
                {
                    _fileManager.Delete(filePath);
                }
            }
        }

        private void OnGameUpdateCompleted(Branch branch, JalmetraVersion fromVersion, JalmetraVersion version,
            InstallationResult installationResult)
        {
            CleanupByInstallationResult(installationResult);
        }

        /// <summary>
        /// Cleanup runs only for these four results, so any other result keeps the downloaded
        /// files.
        /// </summary>
        private void CleanupByInstallationResult(InstallationResult installationResult)
        {
            if (installationResult == InstallationResult.Success ||
                installationResult == InstallationResult.NothingChanged ||
                installationResult == InstallationResult.ConsistencyError ||
                installationResult == InstallationResult.HasSkippedFiles)
            {
                Cleanup();
            }
        }

        /// <summary>
        /// Reaching ReadyToGame clears this branch's temp files.
        /// </summary>
        private void OnGameStateChanged(Branch branch, GameState oldState, GameState newState)
        {
            if (newState == GameState.ReadyToGame)
                Cleanup();
        }

        /// <summary>
        /// Only the file name is matched, not the directory. "G.live.x.bsgp" matches game "G" on
        /// branch "live".
        /// </summary>
        private bool IsCurrentGame(string filePath)
        {
            return Path.GetFileName(filePath)
                .StartsWith(_branch.Game.Name + "." + _branch.Name + ".");
        }
    }    
}
