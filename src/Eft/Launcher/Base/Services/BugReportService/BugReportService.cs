/*
 * Builds bug and crash reports from game logs, crash folders, launcher logs, screenshots and
 * collected system and server data, and uploads them. SendBugReport is the single entry point for
 * sending: it lets only one send run at a time, calls PrepareBugReport to copy the chosen entries
 * into a timestamped staging folder and zip it, checks the size and uploads through the site
 * service. Progress, start and completion are reported through three events. OnAwake hooks the
 * game-closed callback so that an abnormal exit can trigger a crash report after the user agrees,
 * and OnStop or Dispose unhooks it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PriteRix.Logging;
using Eft.Launcher.Logging;
using Eft.Launcher.Services;
using Eft.Launcher.Services.BugReportService;
using Eft.Launcher.Services.CompressionService;
using Eft.Launcher.Services.DialogService;
using Eft.Launcher.Services.GameService;
using Eft.Launcher.Services.InformationCollectionService;
using Eft.Launcher.Services.SettingsService;
using Eft.Launcher.Services.SiteCommunicationService;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Eft.Launcher.Base.Services.BugReportService
{
	public sealed class BugReportService : IBugReportService, IService
	{
		private readonly Branch _branch;
		private readonly ILogger _logger;
		private readonly LogOptions _logOptions;
		private readonly AppConfig _appConfig;
		private readonly ISettingsService _settingsService;
		private readonly ICompressionService _compressionService;
		private readonly ISiteCommunicationService _siteCommunicationService;
		private readonly IInformationCollectionService _informationCollectionService;
		private readonly IGameService _gameService;
		private readonly IDialogService _dialogService;
		private readonly Utils _utils;
		private readonly JsonSerializerSettings _jsonSerializerSettings;
		/// <summary>
		/// Send guard: 0 when idle and 1 while a send runs. It is set by CompareExchange in
		/// SendBugReport and reset in its finally block.
		/// </summary>
		private int _sendingInProgress;
		private EventHandler _onSendingBugReportStartedHandler;
		private EventHandler<BugReportSendingArgs> _onBugReportSendingCompletedHandler;
		private EventHandler<BugReportSendingProgressArgs> _onSendingReportProgressHandler;
		/// <summary>
		/// Each accessor uses a lock-free compare-and-swap loop. It builds the combined or removed
		/// delegate from a snapshot and retries if another thread changed the field in the
		/// meantime, so concurrent subscriptions are not lost.
		/// </summary>
		public event EventHandler OnBugReportSendingStarted
		{
			add
			{
				EventHandler current = _onSendingBugReportStartedHandler;
				EventHandler expected;
				do
				{
					expected = current;
					EventHandler updated = (EventHandler)Delegate.Combine(expected, value);
					current = System.Threading.Interlocked.CompareExchange(ref _onSendingBugReportStartedHandler, updated, expected);
				}
				while (current != expected);
			}
			remove
			{
				EventHandler current = _onSendingBugReportStartedHandler;
				EventHandler expected;
				do
				{
					expected = current;
					EventHandler updated = (EventHandler)Delegate.Remove(expected, value);
					current = System.Threading.Interlocked.CompareExchange(ref _onSendingBugReportStartedHandler, updated, expected);
				}
				while (current != expected);
			}
		}
		/// <summary>
		/// Same compare-and-swap pattern as OnBugReportSendingStarted, over the completion handler
		/// field.
		/// </summary>
		public event EventHandler<BugReportSendingArgs> OnBugReportSendingCompleted
		{
			add
			{
				EventHandler<BugReportSendingArgs> current = _onBugReportSendingCompletedHandler;
				EventHandler<BugReportSendingArgs> expected;
				do
				{
					expected = current;
					EventHandler<BugReportSendingArgs> updated = (EventHandler<BugReportSendingArgs>)Delegate.Combine(expected, value);
					current = System.Threading.Interlocked.CompareExchange(ref _onBugReportSendingCompletedHandler, updated, expected);
				}
				while (current != expected);
			}
			remove
			{
				EventHandler<BugReportSendingArgs> current = _onBugReportSendingCompletedHandler;
				EventHandler<BugReportSendingArgs> expected;
				do
				{
					expected = current;
					EventHandler<BugReportSendingArgs> updated = (EventHandler<BugReportSendingArgs>)Delegate.Remove(expected, value);
					current = System.Threading.Interlocked.CompareExchange(ref _onBugReportSendingCompletedHandler, updated, expected);
				}
				while (current != expected);
			}
		}

		/// <summary>
		/// Same compare-and-swap pattern, over the progress handler field.
		/// </summary>
		public event EventHandler<BugReportSendingProgressArgs> OnBugReportSendingProgress
		{
			add
			{
				EventHandler<BugReportSendingProgressArgs> current = _onSendingReportProgressHandler;
				EventHandler<BugReportSendingProgressArgs> expected;
				do
				{
					expected = current;
					EventHandler<BugReportSendingProgressArgs> updated = (EventHandler<BugReportSendingProgressArgs>)Delegate.Combine(expected, value);
					current = System.Threading.Interlocked.CompareExchange(ref _onSendingReportProgressHandler, updated, expected);
				}
				while (current != expected);
			}
			remove
			{
				EventHandler<BugReportSendingProgressArgs> current = _onSendingReportProgressHandler;
				EventHandler<BugReportSendingProgressArgs> expected;
				do
				{
					expected = current;
					EventHandler<BugReportSendingProgressArgs> updated = (EventHandler<BugReportSendingProgressArgs>)Delegate.Remove(expected, value);
					current = System.Threading.Interlocked.CompareExchange(ref _onSendingReportProgressHandler, updated, expected);
				}
				while (current != expected);
			}
		}

		public BugReportService(Branch branch, ILogger<BugReportService> logger, LogOptions logOptions, AppConfig appConfig, ISettingsService settingsService, ICompressionService compressionService, ISiteCommunicationService siteCommunicationService, IInformationCollectionService informationCollectionService, IGameService gameService, IDialogService dialogService, Utils utils, JsonSerializerSettings jsonSerializerSettings)
		{
			_branch = branch;
			_logger = logger;
			_logOptions = logOptions;
			_appConfig = appConfig;
			_settingsService = settingsService;
			_compressionService = compressionService;
			_siteCommunicationService = siteCommunicationService;
			_informationCollectionService = informationCollectionService;
			_gameService = gameService;
			_dialogService = dialogService;
			_utils = utils;
			_jsonSerializerSettings = jsonSerializerSettings;
		}

		public void OnAwake()
		{
			// Must be paired with OnStop. Otherwise the game service keeps a reference to this
			// instance and keeps calling it.
			_gameService.OnGameClosedAsync += SendBugReportIfGameCrashedAsync;
		}

		public void OnStop()
		{
			_gameService.OnGameClosedAsync -= SendBugReportIfGameCrashedAsync;
		}

		public void Dispose()
		{
			// Dispose only unhooks the game event. Calling it after OnStop just removes a handler
			// that is already gone.
			OnStop();
		}

		/// <summary>
		/// Exit codes 0 and 1 are treated as normal exits and send nothing. Any other code first
		/// asks the user, and sends only on a positive answer.
		/// </summary>
		private async Task SendBugReportIfGameCrashedAsync(ProcessLifecycleInformation processLifecycleInfo)
		{
			if (processLifecycleInfo.ExitCode == 0 || processLifecycleInfo.ExitCode == 1 || await _dialogService.ShowDialog(DialogWindowMessage.DoYouWantToSendBugReportAfterGameCrash) != DialogResult.Positive)
			{
				return;
			}
			try
			{
				// Only crash folders and game log folders created within the last minute count.
				// From each list only the first entry enumerated is taken, not necessarily the
				// newest.
				string[] latestCrashDirs = GetLatestCrashDirs(TimeSpan.FromMinutes(1.0)).Take(1).ToArray();
				IEnumerable<string> latestGameLogs = GetLatestGameLogs(TimeSpan.FromMinutes(1.0)).Take(1);
				// The report is tagged CrashWithDump when any file matching the fixed pattern
				// exists anywhere under the chosen crash folder, and plain Crash otherwise.
				CrashType crashType = latestCrashDirs.SelectMany((string d) => Directory.EnumerateFiles(d, "AbQI4jBbHr8+J88hAkGiP9IrBk8NTZTPcEq2CTxbf08=", SearchOption.AllDirectories)).Any() ? CrashType.CrashWithDump : CrashType.Crash;
				// Uses the defaults for message, category and timestamp, so SendBugReport stamps
				// the current time.
				await SendBugReport(crashType, null, -1, -1L, latestGameLogs.Concat(latestCrashDirs), null, false, processLifecycleInfo.ExitCode);
			}
			catch (Exception ex)
			{
				// Errors are logged and swallowed so that a failed crash report does not propagate
				// into the game-closed callback.
				_logger.Exception(ex, "BugReportSendingAfterGameCrashError");
			}
		}

		/// <summary>
		/// Returns the JSON listing that the UI shows for selection. Each entry is produced by the
		/// utility's filesystem-entry serializer. Game logs and crash folders are limited to three
		/// days, while launcher logs and screenshots are unfiltered.
		/// </summary>
		public JObject GetBugReportData()
		{
			try
			{
				return new JObject
				{
					{
						"Logs",
						new JArray(from filesystemEntry in GetLatestGameLogs(TimeSpan.FromDays(3.0))
						select _utils.GetFilesystemEntryAsJson(filesystemEntry))
					},
					{
						"ChatMessages",
						new JArray(from filesystemEntry in GetLatestLogs()
						select _utils.GetFilesystemEntryAsJson(filesystemEntry))
					},
					{
						"Screenshots24h",
						new JArray(from filesystemEntry in GetLatestCrashDirs(TimeSpan.FromDays(3.0))
						select _utils.GetFilesystemEntryAsJson(filesystemEntry))
					},
					{
						"Screenshots",
						new JArray(from filesystemEntry in GetLatestScreenshots()
						select _utils.GetFilesystemEntryAsJson(filesystemEntry))
					}
				};
			}
			catch (Exception ex)
			{
				// Logged and rethrown, so callers still see the original exception.
				_logger.Exception(ex, "FailedToPrepareBugReportData");
				throw;
			}
		}

		public async Task<BugReportSendingResult> SendBugReport(CrashType crashType, string message = null, int categoryId = -1, long selectedTimeStamp = -1L, IEnumerable<string> selectedFiles = null, string categoryNameEn = null, bool collectServersAvailabilityInfo = false, int exitCode = 0, string suspectName = null)
		{
			// Atomically claims the send slot. A second call while one is running fails at once,
			// before the try block, so it neither resets the flag nor raises the completion event.
			if (Interlocked.CompareExchange(ref _sendingInProgress, 1, 0) != 0)
			{
				_logger.LogError("BugReportSendingError");
				throw new BugReportServiceException(JalmetraExceptionCode.TheBugReportCanNotBeSentBecauseTheBugReportServiceIsBusy);
			}
			bool success = false;
			string zipArchive = null;
			try
			{
				_onSendingBugReportStartedHandler?.Invoke(this, EventArgs.Empty);
				// Any value below 1, including the default -1, is replaced with the current UTC
				// Unix time.
				if (selectedTimeStamp < 1)
				{
					selectedTimeStamp = DateTime.UtcNow.ToUnixTimeStamp();
				}
				IReadOnlyCollection<ServerAvailabilityInfo> serversAvailabilityInfo = (collectServersAvailabilityInfo ? await _informationCollectionService.GetServersAvailabilityInfo(delegate(int progress)
				{
					// When server info is collected, it takes the first 70% of the bar. Collector
					// progress 50 reports 35.
					_onSendingReportProgressHandler?.Invoke(this, new BugReportSendingProgressArgs(BugReportSendingState.CollectingServerAvailabilityInfo, (int)(progress * 0.7f)));
				}) : null);
				SystemInfo systemInfo = _informationCollectionService.GetSystemInfo();
				zipArchive = await PrepareBugReport(selectedFiles, serversAvailabilityInfo, systemInfo);
				// Manual bug reports are checked against MaxBugReportSize and every other crash
				// type against MaxCrashReportSize. An oversize archive is rejected before any
				// upload.
				if (new FileInfo(zipArchive).Length > ((crashType == CrashType.BugReport) ? _settingsService.MaxBugReportSize : _settingsService.MaxCrashReportSize))
				{
					throw new BugReportServiceException(JalmetraExceptionCode.BugReportCannotBeSentDueToTooLargeSize);
				}
				BugReportSendingResult result = await _siteCommunicationService.SendBugReport(zipArchive, message, categoryId, selectedTimeStamp, crashType, _gameService.GameVersion, exitCode, suspectName, delegate(int progress)
				{
					// With server collection, upload progress fills the remaining 70 to 100 range,
					// so upload 50 reports 70 + 15 = 85. Without it, upload progress is passed
					// through unchanged.
					_onSendingReportProgressHandler?.Invoke(this, new BugReportSendingProgressArgs(BugReportSendingState.SendingReport, collectServersAvailabilityInfo ? (70 + (int)(progress * 0.3f)) : progress));
				});
				_logger.LogInformation("BugReportSent");
				success = true;
				return result;
			}
			catch (Exception ex)
			{
				_logger.Exception(ex, "BugReportSendingError");
				throw;
			}
			finally
			{
				// Runs for every call that claimed the slot, whether it succeeded or failed. It
				// releases the guard, removes the archive this method owns, and always raises
				// completion with the success flag.
				_sendingInProgress = 0;
				// zipArchive is still null if preparation failed. File.Exists returns false for
				// null, so nothing is deleted.
				if (File.Exists(zipArchive))
				{
					File.Delete(zipArchive);
				}
				_onBugReportSendingCompletedHandler?.Invoke(this, new BugReportSendingArgs(success, categoryNameEn, crashType));
			}
		}

		/// <summary>
		/// Returns the path of a zip placed beside the staging folder, not inside it. The zip
		/// therefore survives the staging cleanup, and the caller is responsible for deleting it.
		/// </summary>
		public async Task<string> PrepareBugReport(IEnumerable<string> selectedFilesystemEntries, IEnumerable<ServerAvailabilityInfo> serversAvailabilityInfo = null, SystemInfo systemInfo = null)
		{
			_logger.LogDebug("BugReportArchiving");
			// The folder name carries the UTC time down to milliseconds. A leftover folder with
			// the same name is wiped first so old files do not leak into the report.
			string stagingDir = Path.Combine(_settingsService.LauncherTempDir, string.Format("{0:yyyy-MM-dd_HH-mm-ss-fff}", DateTime.UtcNow));
			if (Directory.Exists(stagingDir))
			{
				Directory.Delete(stagingDir, recursive: true);
			}
			try
			{
				Directory.CreateDirectory(stagingDir);
				if (selectedFilesystemEntries != null)
				{
					// Entries arrive in GUI form and are unescaped first. Directories are copied
					// whole under their own name, and files are copied flat into the staging root.
					foreach (string item in selectedFilesystemEntries.Select(UnescapeFilesystemEntryForGui))
					{
						if (Directory.Exists(item))
						{
							_utils.CopyDir(item, Path.Combine(stagingDir, Path.GetFileName(item)));
						}
						else
						{
							string extension = Path.GetExtension(item)?.ToLowerInvariant();
							// For these two extensions the file is re-encoded as JPEG under the
							// same base name. If loading fails, the warning is logged and the raw
							// file is copied instead.
							if (extension == "f1" || extension == "nG0g")
							{
								try
								{
									using (System.Drawing.Image image = System.Drawing.Image.FromFile(item))
									{
										string filename = Path.Combine(stagingDir, Path.GetFileNameWithoutExtension(item) + ".jpg");
										image.Save(filename, System.Drawing.Imaging.ImageFormat.Jpeg);
									}
									continue;
								}
								catch (Exception ex)
								{
									_logger.LogWarning(ex, "ScreenshotIsCorruptedLog, OtherDataLogKey", item);
									// overwrite is true, so selected files that share a name
									// replace each other and the last one wins.
									File.Copy(item, Path.Combine(stagingDir, Path.GetFileName(item) ?? Path.GetRandomFileName()), overwrite: true);
									continue;
								}
							}
							File.Copy(item, Path.Combine(stagingDir, Path.GetFileName(item) ?? Path.GetRandomFileName()), overwrite: true);
						}
					}
				}
				if (serversAvailabilityInfo != null)
				{
					// Server and system data are written as JSON under fixed names, and only when
					// supplied.
					File.WriteAllText(Path.Combine(stagingDir, ".KCEkKQ=="), JsonConvert.SerializeObject(serversAvailabilityInfo, _jsonSerializerSettings));
				}
				if (systemInfo != null)
				{
					File.WriteAllText(Path.Combine(stagingDir, "gIiKGg=="), JsonConvert.SerializeObject(systemInfo, _jsonSerializerSettings));
				}
				// The suffix is appended to the folder path itself, giving a sibling file next to
				// the staging folder.
				string zipArchive = stagingDir + "uIiKGg==";
				await _compressionService.CreateZipFromDir(stagingDir, zipArchive, CancellationToken.None);
				_logger.LogDebug("ArchivingComplete");
				return zipArchive;
			}
			catch (Exception ex)
			{
				_logger.Exception(ex, "BugReportSendingError");
				throw;
			}
			finally
			{
				// The staging folder is always removed, including after a failed zip.
				Directory.Delete(stagingDir, recursive: true);
			}
		}

		/// <summary>
		/// This is a lazy iterator: the install and folder checks run only when the result is
		/// enumerated. A fixed log file is yielded first if it exists, then each Logs subfolder
		/// created within the freshness window.
		/// </summary>
		private IEnumerable<string> GetLatestGameLogs(TimeSpan freshness)
		{
			if (!_gameService.CheckGameIsInstalled())
			{
				_logger.LogDebug("NotGameInstalled");
				yield break;
			}
			if (!Directory.Exists(_branch.GetGameRootDir()))
			{
				_logger.LogDebug("GameRootNotExist", _branch.GetGameRootDir());
				yield break;
			}
			string logFile = Path.Combine(_branch.GetGameRootDir(), "ICg/IyklMiw1JjYkJTAnISI1IA==", "LyUgJCM=");
			if (File.Exists(logFile))
			{
				yield return logFile;
			}
			string logsDir = Path.Combine(_branch.GetGameRootDir(), "Logs");
			if (!Directory.Exists(logsDir))
			{
				yield break;
			}
			foreach (string item in from d in Directory.EnumerateDirectories(logsDir)
				where DateTime.Now - new DirectoryInfo(d).CreationTime < freshness
				select d)
			{
				yield return item;
			}
		}

		/// <summary>
		/// Crash folders live under the system temp path, then publisher, then game short name,
		/// then Crashes. This is also a lazy iterator with the same creation-time filter.
		/// </summary>
		private IEnumerable<string> GetLatestCrashDirs(TimeSpan freshness)
		{
			string crashesDir = Path.Combine(Path.GetTempPath(), _appConfig.AppPublisher, _appConfig.GameShortName, "Crashes");
			if (!Directory.Exists(crashesDir))
			{
				yield break;
			}
			foreach (string item in from d in Directory.EnumerateDirectories(crashesDir)
				where DateTime.Now - new DirectoryInfo(d).CreationTime < freshness
				select d)
			{
				yield return item;
			}
		}

		/// <summary>
		/// Returns every file in the launcher log folder, or nothing if the folder is missing.
		/// </summary>
		private IEnumerable<string> GetLatestLogs()
		{
			if (Directory.Exists(_logOptions.FileLogOptions.LogsDirectory))
			{
				return Directory.EnumerateFiles(_logOptions.FileLogOptions.LogsDirectory);
			}
			_logger.LogDebug("LauncherLogsDirIsNotExistLog, OtherDataLogKey", _logOptions.FileLogOptions.LogsDirectory);
			return Enumerable.Empty<string>();
		}

		/// <summary>
		/// Errors thrown here are wrapped in a service exception with the screenshot error code.
		/// </summary>
		private IEnumerable<string> GetLatestScreenshots()
		{
			try
			{
				if (!Directory.Exists(_branch.GetGameScreenshotsDir()))
				{
					_logger.LogWarning("GameScreenshotsDirIsNotExistLog, OtherDataLogKey", _branch.GetGameScreenshotsDir());
					return new string[0];
				}
				return Directory.EnumerateFiles(_branch.GetGameScreenshotsDir());
			}
			catch (Exception inner)
			{
				throw new BugReportServiceException(JalmetraExceptionCode.ErrorWhileObtainingScreenshots, inner);
			}
		}

		private string UnescapeFilesystemEntryForGui(string entry)
		{
			// Trailing backslashes are trimmed so that Path.GetFileName on a folder returns its
			// name rather than an empty string. An empty name would make the copy target the
			// staging root.
			return _utils.UnescapeFilesystemEntryForGui(entry).TrimEnd('\\');
		}
	}
}
