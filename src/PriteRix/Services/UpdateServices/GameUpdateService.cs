/*
 * Runs installs, updates, repairs and checks of one branch through RunOperationAsync, which gives
 * each run its own cancellation token and sets the final state. Installing downloads and extracts
 * the package, sets firewall rules, and then applies any update chain that CheckForGameUpdate
 * finds. Updating downloads the chain's files, applies each manifest entry by entry, and ends with
 * a quick consistency check. Repair runs a full check and downloads only the broken files from the
 * unpacked copy beside the version's package. Download, extraction and check progress all feed
 * ReportProgress, and download failures come back through OnDownloadError.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PriteRix.Downloading;
using PriteRix.Updating;
using Eft.Launcher;
using Eft.Launcher.Services.BackendService;
using Eft.Launcher.Services.CompressionService;
using Eft.Launcher.Services.SettingsService;
using Eft.Launcher.Services.UpdateServices;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;

namespace PriteRix.Services.UpdateServices
{
    /// <summary>
    /// Installs, updates, checks and repairs the game of one branch. An update file is a zip archive holding
    /// UpdateManifestFileName ({"Entries":[{"Path","State","Algorithm"}]}) and, under each entry's Path, the whole
    /// file (New) or the patch made by the IPatchAlgorithm whose Id is Algorithm (Modified).
    /// </summary>
    internal class GameUpdateService : IGameUpdateService, IDownloadManagementHandler
    {
        public const string UpdateManifestFileName = "UpdateManifest";

        private readonly Branch _branch;
        private readonly ILauncherBackendService _launcherBackendService;
        private readonly IConsistencyChecker _consistencyChecker;
        private readonly ICompressionService _compressionService;
        private readonly IReadOnlyCollection<IPatchAlgorithm> _patchAlgorithms;
        private readonly ILogger<GameUpdateService> _logger;

        /// <summary>
        /// Only the latest operation's source is kept. Starting a second operation replaces it, so
        /// CancelCurrentOperation reaches only the newest one.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;
        private GameUpdateState _state;

        public GameUpdateService(Branch branch, ILauncherBackendService launcherBackendService,
            IConsistencyChecker consistencyChecker, ICompressionService compressionService,
            IEnumerable<IPatchAlgorithm> patchAlgorithms, ILogger<GameUpdateService> logger)
        {
            _branch = branch;
            _launcherBackendService = launcherBackendService;
            _consistencyChecker = consistencyChecker;
            _compressionService = compressionService;
            // ToList enumerates the injected algorithms once and keeps them for lookups by Id.
            _patchAlgorithms = patchAlgorithms.ToList();
            _logger = logger;
        }

        public event Action<Branch, GameUpdateState> OnStateChanged;
        public event Action<JalmetraVersion> OnInstallationStarted;
        public event Action<Branch, JalmetraVersion, InstallationResult> OnInstallationCompleted;
        public event Action<Branch, JalmetraVersion, JalmetraVersion, InstallationResult> OnUpdateCompleted;
        public event Action<string, HandledEventArgs> OnFileInUse;
        public event Action<Branch, ConsistencyCheckingResult> OnConsistencyCheckingDone;

        /// <summary>
        /// Asked when a download fails; a handler sets retry to try it again.
        /// </summary>
        public event UpdateInstallationProblemEventHandler OnUpdateInstallationProblem;

        public GameUpdateState State => _state;

        public JalmetraVersion VersionToUpdate { get; private set; }

        public Progress Progress { get; private set; }

        public bool IsInitialized { get; private set; }

        /// <summary>
        /// An exception from the update check propagates and leaves IsInitialized false. A branch
        /// still marked as in installation progress starts in DownloadError, the state
        /// ResumeInstallation handles.
        /// </summary>
        public async Task InitAsync()
        {
            if (_branch.CheckIsGameInstalled())
            {
                await CheckForGameUpdate(false);
            }

            IsInitialized = true;
            SetState(_branch.IsInInstallationProgress ? GameUpdateState.DownloadError : GameUpdateState.NoAction);
        }

        public async Task<IReadOnlyCollection<GameUpdateInfo>> CheckForGameUpdate(bool force)
        {
            IReadOnlyCollection<GameUpdateInfo> updates;
            try
            {
                updates = await _launcherBackendService.GetGameUpdates(_branch.Game.Name, _branch.Name);
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Checking the game updates failed");
                throw new UpdateServiceException(JalmetraExceptionCode.ErrorWhenCheckingTheGameUpdates, e.Message);
            }

            // The chain starts at the installed version and follows each update's target version.
            var installedVersion = _branch.GetGameVersion();
            var chain = new List<GameUpdateInfo>();
            // Each step must move to a strictly higher version, so the loop ends. When several
            // updates share a FromVersion, the first one in the backend's order wins.
            for (var version = installedVersion;;)
            {
                var next = updates.FirstOrDefault(u => u.FromVersion == version && u.Version > version);
                if (next == null)
                    break;
                chain.Add(next);
                // Example: installed 1.0 with updates 1.0→1.1, 1.1→1.3 and 1.2→1.3 gives the chain
                // [1.1, 1.3], and VersionToUpdate becomes 1.3.
                version = next.Version;
            }

            // If newer versions exist but none starts from the installed one, there is no path, so
            // this throws rather than reporting that no update is needed.
            if (chain.Count == 0 && updates.Any(u => u.Version > installedVersion))
            {
                throw new UpdateServiceException(JalmetraExceptionCode.WrongResponseWhenCheckingTheGameUpdates, installedVersion.ToString());
            }

            VersionToUpdate = chain.Count == 0 ? installedVersion : chain.Last().Version;
            return chain;
        }

        public Task UpdateGameIfRequired(IReadOnlyCollection<GameUpdateInfo> updateSet)
        {
            // Nothing to apply means no operation runs and the state is left untouched.
            if (updateSet == null || updateSet.Count == 0)
                return Task.CompletedTask;

            return RunOperationAsync(token => UpdateAsync(updateSet, token));
        }

        public Task DownloadAndInstallGame(string installationPath, GamePackageInfo package)
        {
            return RunOperationAsync(token => InstallAsync(installationPath, package, token));
        }

        public async Task ResumeInstallation()
        {
            // There are three cases. An unfinished fresh install re-fetches the package and
            // installs into the known or default root. Pending updates are applied. Otherwise any
            // leftover DownloadError is cleared and the game is started.
            if (_branch.IsInInstallationProgress && !_branch.CheckIsGameInstalled())
            {
                var package = await _launcherBackendService.GetGamePackage(_branch.Game.Name, _branch.Name)
                              ?? throw new UpdateServiceException(JalmetraExceptionCode.WrongResponseWhenCheckingTheGameDistrib);
                await DownloadAndInstallGame(_branch.GetGameRootDir() ?? _branch.GetDefaultGameRootDir(), package);
                return;
            }

            var updates = await CheckForGameUpdate(false);
            if (updates.Count > 0)
            {
                await UpdateGameIfRequired(updates);
                return;
            }

            if (_branch.IsInInstallationProgress)
                SetState(GameUpdateState.NoAction);
            // The game is started here also when the branch was never marked as in progress.
            await _branch.GameService.StartGameAsync();
        }

        public Task Repair()
        {
            return RunOperationAsync(RepairAsync);
        }

        public void CheckConsistency(ConsistencyCheckingMode mode, bool force)
        {
            // This is fire-and-forget: the caller gets no task. Faults are only logged by the
            // continuation. A cancelled run ends as Canceled, not Faulted, so it is not logged.
            RunOperationAsync(async token =>
            {
                SetState(GameUpdateState.ConsistencyChecking);
                var result = await CheckAsync(mode, token);
                SetState(GameUpdateState.NoAction);
                OnConsistencyCheckingDone?.Invoke(_branch, result);
            }).ContinueWith(t => _logger.LogError(t.Exception, "The consistency checking failed"),
                TaskContinuationOptions.OnlyOnFaulted);
        }

        public void CancelCurrentOperation()
        {
            _cancellationTokenSource?.Cancel();
        }

        public void UpdateInstallationInfo()
        {
            _branch.GameService.Init();
            // The current state is raised again so listeners refresh together with the
            // reinitialised game service.
            SetState(_state);
        }

        /// <summary>
        /// Allows the main executable (and the anticheat one) through the Windows firewall: one elevated netsh run of
        /// a script that drops the branch's old rule and adds one per program.
        /// </summary>
        public async Task UpdateFirewallRulesAsync()
        {
            var programs = new List<string> { _branch.GetGameMainExeFilePath().WithoutLongPathPrefix() };
            if (_branch.TryGetGameAnticheatFilePath(out var anticheatFilePath))
                programs.Add(anticheatFilePath.WithoutLongPathPrefix());

            var ruleName = _branch.GetGameAppId();
            // GetTempFileName creates an empty file, which is overwritten with the script. The
            // finally block deletes it even when netsh cannot be started, for example when
            // elevation is declined.
            var script = Path.GetTempFileName();
            // Deleting the rule first keeps repeated runs from piling up duplicates. With two
            // programs, the script has three lines, one delete and two adds, all under the
            // branch's app id as the rule name.
            File.WriteAllLines(script, new[] { $"advfirewall firewall delete rule name=\"{ruleName}\"" }
                .Concat(programs.Select(p => $"advfirewall firewall add rule name=\"{ruleName}\" dir=in action=allow program=\"{p}\" enable=yes")));
            try
            {
                var startInfo = new ProcessStartInfo("netsh", $"-f \"{script}\"")
                {
                    Verb = "runas",
                    UseShellExecute = true,
                    WindowStyle = ProcessWindowStyle.Hidden
                };
                // WaitForExit blocks, so it runs on the thread pool.
                var exitCode = await Task.Run(() =>
                {
                    using (var process = Process.Start(startInfo))
                    {
                        process.WaitForExit();
                        return process.ExitCode;
                    }
                });
                // A non-zero exit code is only logged; installation goes on.
                if (exitCode != 0)
                    _logger.LogWarning("The firewall rules were not updated (exit code {ExitCode})", exitCode);
            }
            finally
            {
                File.Delete(script);
            }
        }

        public void OnDownloadError(Exception exception, ref bool retry)
        {
            _logger.LogWarning(exception, "The download failed");
            // The ref flag is forwarded, so the choice a handler sets reaches the caller that will
            // retry or not.
            OnUpdateInstallationProblem?.Invoke(exception, ref retry);
        }

        public void Dispose()
        {
            // Cancellation is only requested; the running operation is not awaited.
            CancelCurrentOperation();
        }

        private async Task InstallAsync(string installationPath, GamePackageInfo package, CancellationToken token)
        {
            // The folder is created first because the emptiness test below enumerates it.
            Directory.CreateDirectory(installationPath);
            // Free space is read for the drive that holds the full path. Example: 40 GB free
            // against 50 GB required throws before anything is downloaded.
            var freeSpace = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(installationPath.WithoutLongPathPrefix()))).AvailableFreeSpace;
            if (freeSpace < package.RequiredFreeSpace)
            {
                throw new UpdateServiceException(JalmetraExceptionCode.NotEnoughDiskSpaceForInstallation,
                    package.RequiredFreeSpace.ToString(), freeSpace.ToString());
            }

            // Only a folder that was empty is removed again when the installation does not finish.
            var wasEmpty = !Directory.EnumerateFileSystemEntries(installationPath).Any();
            // The root is recorded before downloading, so extraction and a later
            // ResumeInstallation use this folder.
            _branch.SetGameRootDir(installationPath);
            VersionToUpdate = package.Version;
            SetState(GameUpdateState.Updating);
            OnInstallationStarted?.Invoke(package.Version);
            try
            {
                var packageFile = await _branch.DownloadManagementService.DownloadTheGamePackageAsync(package, ReportProgress, token);
                SetState(GameUpdateState.InstallingUpdate);
                try
                {
                    // The destination is read back from the branch, not taken from
                    // installationPath.
                    await _compressionService.ExtractZipToDir(packageFile, _branch.GetGameRootDir(), token, ReportProgress);
                }
                catch (InvalidDataException e)
                {
                    throw new UpdateServiceException(JalmetraExceptionCode.FileIsNotAZipArchive, packageFile, e.Message);
                }
            }
            catch (OperationCanceledException) when (wasEmpty)
            {
                foreach (var entry in Directory.EnumerateFileSystemEntries(installationPath))
                {
                    if (Directory.Exists(entry)) Directory.Delete(entry, true);
                    else File.Delete(entry);
                }

                throw;
            }

            // The game service must see the installed game before the firewall rules and the
            // completed event. Remaining updates then run under the same token, so NoAction is set
            // only after they finish.
            _branch.GameService.Init();
            await UpdateFirewallRulesAsync();
            OnInstallationCompleted?.Invoke(_branch, package.Version, InstallationResult.Success);

            var updates = await CheckForGameUpdate(false);
            if (updates.Count > 0)
                await UpdateAsync(updates, token);
        }

        private async Task UpdateAsync(IReadOnlyCollection<GameUpdateInfo> updateSet, CancellationToken token)
        {
            // The starting version is read before any file changes, for OnUpdateCompleted.
            var fromVersion = _branch.GetGameVersion();
            var toVersion = updateSet.Last().Version;
            VersionToUpdate = toVersion;
            SetState(GameUpdateState.Updating);
            OnInstallationStarted?.Invoke(toVersion);

            var updateFiles = await _branch.DownloadManagementService.DownloadTheGameUpdatesAsync(updateSet, ReportProgress, token);
            SetState(GameUpdateState.InstallingUpdate);
            var gameRootDir = _branch.GetGameRootDir();
            // Update files are applied in the order the download service returns them, and the
            // first failure stops the rest.
            foreach (var updateFile in updateFiles)
            {
                try
                {
                    await ApplyUpdateFileAsync(updateFile, gameRootDir, token);
                }
                catch (Exception e) when (!(e is OperationCanceledException))
                {
                    _logger.LogError(e, "Applying the update {UpdateFile} failed", updateFile);
                    throw new UpdateServiceException(JalmetraExceptionCode.ErrorWhileApplyingTheGameUpdate, updateFile, e.Message);
                }
            }

            // An inconsistent result is reported as ConsistencyError in the event, not thrown.
            var checkingResult = await CheckAsync(ConsistencyCheckingMode.Quick, token);
            _branch.GameService.Init();
            OnUpdateCompleted?.Invoke(_branch, fromVersion, toVersion,
                checkingResult.IsSuccess ? InstallationResult.Success : InstallationResult.ConsistencyError);
        }

        private async Task ApplyUpdateFileAsync(string updateFile, string gameRootDir, CancellationToken token)
        {
            // The manifest is read fully into memory and parsed as UTF-8 JSON. A missing Entries
            // array becomes UpdateFileFormatException.
            var manifest = JObject.Parse(System.Text.Encoding.UTF8.GetString((await ReadFromZipAsync(updateFile, UpdateManifestFileName)).ToArray()));
            foreach (var entry in manifest["Entries"] ?? throw new UpdateFileFormatException(updateFile))
            {
                // Cancellation is checked only between entries, so an entry that has started is
                // finished.
                token.ThrowIfCancellationRequested();
                var relativePath = entry.Value<string>("Path");
                var filePath = Path.Combine(gameRootDir, relativePath);
                try
                {
                    await ApplyUpdateFileEntryAsync(updateFile, entry, relativePath, filePath);
                }
                catch (IOException e) when ((e.HResult & 0xFFFF) == 32 || (e.HResult & 0xFFFF) == 33)
                {
                    // Sharing or lock violation: another process holds the file.
                    OnFileInUse?.Invoke(relativePath, new HandledEventArgs());
                    throw;
                }
            }
        }

        private async Task ApplyUpdateFileEntryAsync(string updateFile, JToken entry, string relativePath, string filePath)
        {
            switch (entry["State"].ToObject<UpdateFileEntryState>())
            {
                case UpdateFileEntryState.Deleted:
                    // File.Delete does not throw for a missing file, so applying a deletion again
                    // is harmless.
                    File.Delete(filePath);
                    break;
                case UpdateFileEntryState.New:
                    // Missing parent folders are created, and File.Create truncates any existing
                    // file.
                    Directory.CreateDirectory(Path.GetDirectoryName(filePath));
                    using (var fileStream = File.Create(filePath))
                    {
                        await _compressionService.ReadFileFromZip(updateFile, relativePath, fileStream);
                    }
                    break;
                case UpdateFileEntryState.Modified:
                    // The entry's Algorithm byte must match an IPatchAlgorithm Id; an unknown id
                    // is a format error.
                    var algorithmId = entry.Value<byte>("Algorithm");
                    var algorithm = _patchAlgorithms.FirstOrDefault(a => a.Id == algorithmId)
                                    ?? throw new UpdateFileFormatException($"{updateFile}: {relativePath}: {algorithmId}");
                    // The patch is written beside the original, for example bin/a.dll to
                    // bin/a.dll.patched. If ApplyPatch throws, the original stays in place.
                    var patchedFilePath = filePath + ".patched";
                    using (var patchStream = await ReadFromZipAsync(updateFile, relativePath))
                    using (var originalStream = File.OpenRead(filePath))
                    using (var resultStream = File.Create(patchedFilePath))
                    {
                        algorithm.ApplyPatch(originalStream, patchStream, resultStream, null);
                    }
                    // The original is deleted first because File.Move without overwrite fails when
                    // the destination exists. The swap happens only after all three streams are
                    // closed.
                    File.Delete(filePath);
                    File.Move(patchedFilePath, filePath);
                    break;
                default:
                    throw new UpdateFileFormatException($"{updateFile}: {relativePath}");
            }
        }

        private async Task<MemoryStream> ReadFromZipAsync(string zipFile, string relativePath)
        {
            var stream = new MemoryStream();
            await _compressionService.ReadFileFromZip(zipFile, relativePath, stream);
            // The position is rewound so readers start at the first byte. The caller owns and
            // disposes the stream.
            stream.Position = 0;
            return stream;
        }

        private async Task RepairAsync(CancellationToken token)
        {
            // Because the state is Repairing, a failure later leads RunOperationAsync to NoAction,
            // not DownloadError.
            SetState(GameUpdateState.Repairing);
            var checkingResult = await CheckAsync(ConsistencyCheckingMode.FullChecking, token);
            if (checkingResult.IsSuccess)
                return;
            // A failed check with no broken files listed cannot be fixed by downloading, so it is
            // reported as a checking error.
            if (checkingResult.BrokenFiles.Count == 0)
                throw new UpdateServiceException(JalmetraExceptionCode.ErrorDuringCheckingConsistency, _branch.ToString());

            // The unpacked files of a version lie beside its package: "<package uri without extension>/<path>".
            var package = await _launcherBackendService.GetGamePackage(_branch.Game.Name, _branch.Name, _branch.GetGameVersion());
            if (string.IsNullOrEmpty(package?.DownloadUri))
                throw new UpdateServiceException(JalmetraExceptionCode.FailedToResolveUnpackedDistribUrl, _branch.GetGameVersion().ToString());
            // Only the extension is cut off. For example, dist/game-1.2.zip with broken file
            // Data\a.bin gives dist/game-1.2/Data/a.bin, saved to the same relative path under the
            // root.
            var unpackedDistribUri = package.DownloadUri.Substring(0, package.DownloadUri.Length - Path.GetExtension(package.DownloadUri).Length);
            var gameRootDir = _branch.GetGameRootDir();
            var downloads = checkingResult.BrokenFiles
                .Select(f => (unpackedDistribUri + "/" + f.Replace('\\', '/'), Path.Combine(gameRootDir, f)))
                .ToList();
            try
            {
                // tryUseMetadata is passed as false and redownloadIfExist as true.
                await _branch.DownloadManagementService.DownloadFilesAsync(downloads, ReportProgress, false, true, token);
            }
            catch (Exception e) when (!(e is OperationCanceledException))
            {
                _logger.LogError(e, "Downloading the broken files failed");
                throw new UpdateServiceException(JalmetraExceptionCode.ErrorWhileGettingUnpackedDistribForVersion, _branch.GetGameVersion().ToString());
            }
        }

        private Task<ConsistencyCheckingResult> CheckAsync(ConsistencyCheckingMode mode, CancellationToken token)
        {
            // The synchronous checker runs on the thread pool. The token also goes to Task.Run, so
            // an already cancelled token keeps the check from starting.
            return Task.Run(() => _consistencyChecker.Check(_branch, mode, p => ReportProgress(p.processed, p.total), token), token);
        }

        /// <summary>
        /// Runs an operation under its own token, which CancelCurrentOperation cancels. Whatever way it ends, the state
        /// returns to NoAction, except after a failed download or update, which stays marked for ResumeInstallation.
        /// </summary>
        private async Task RunOperationAsync(Func<CancellationToken, Task> operation)
        {
            var cancellationTokenSource = new CancellationTokenSource();
            _cancellationTokenSource = cancellationTokenSource;
            try
            {
                await operation(cancellationTokenSource.Token);
                SetState(GameUpdateState.NoAction);
            }
            catch (OperationCanceledException)
            {
                SetState(GameUpdateState.NoAction);
                throw;
            }
            catch (Exception)
            {
                // Example: a failure while downloading or applying an update (Updating or
                // InstallingUpdate) gives DownloadError, while a failure while Repairing or
                // ConsistencyChecking gives NoAction.
                SetState(_state == GameUpdateState.Updating || _state == GameUpdateState.InstallingUpdate
                    ? GameUpdateState.DownloadError
                    : GameUpdateState.NoAction);
                throw;
            }
            finally
            {
                // The field is cleared only if it still holds this run's source, so a newer
                // operation's source stays cancellable.
                Interlocked.CompareExchange(ref _cancellationTokenSource, null, cancellationTokenSource);
                cancellationTokenSource.Dispose();
                // Progress is dropped so the next operation starts from a fresh object.
                Progress?.Dispose();
                Progress = null;
            }
        }

        private void ReportProgress(long done, long total)
        {
            var progress = Progress;
            // A new Progress is made whenever the total changes. Example: a download reporting a
            // total of 500 and then an extraction reporting 800 each get their own object, while
            // equal totals keep the same one.
            if (progress == null || progress.FileSize != total)
            {
                progress?.Dispose();
                Progress = progress = new Progress(total);
            }

            progress.SetProgress(done);
        }

        private void SetState(GameUpdateState state)
        {
            _state = state;
            // The event is raised even when the state does not change.
            OnStateChanged?.Invoke(_branch, state);
        }
    }
}
