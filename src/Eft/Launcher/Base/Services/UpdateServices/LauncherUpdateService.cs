/*
 * Drives the launcher's own update in three calls that the caller makes in order. CheckForUpdate
 * returns the backend's distrib only when it is newer than the running launcher. DownloadUpdate
 * saves that distrib to the launcher temp folder, verifies its hash and returns the file path.
 * StartUpdate runs that file. Backend, download and hash failures are logged and rethrown as
 * UpdateServiceException with their own error codes. Cancellation passes through unwrapped.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Eft.Launcher.Services.BackendService;
using Eft.Launcher.Services.SettingsService;
using Eft.Launcher.Services.UpdateServices;
using Jalmetra.Network.MultichannelDownloading;
using Microsoft.Extensions.Logging;
using PriteRix.ConsistencyControl;

namespace Eft.Launcher.Base.Services.UpdateServices
{
	/// <summary>
	/// Asks the launcher backend for the launcher's distrib; a newer one is downloaded over the download channels into
	/// the launcher temp folder and checked against the backend's MD5 hash.
	/// </summary>
	public class LauncherUpdateService : ILauncherUpdateService
	{
		private readonly ILauncherBackendService _launcherBackendService;
		private readonly ILauncherMetadata _launcherMetadata;
		private readonly ISettingsService _settingsService;
		private readonly IMultichannelDownloaderFactory _multichannelDownloaderFactory;
		private readonly IConsistencyControlService _consistencyControlService;
		private readonly ILogger<LauncherUpdateService> _logger;

		public LauncherUpdateService(ILauncherBackendService launcherBackendService, ILauncherMetadata launcherMetadata,
			ISettingsService settingsService, IMultichannelDownloaderFactory multichannelDownloaderFactory,
			IConsistencyControlService consistencyControlService, ILogger<LauncherUpdateService> logger)
		{
			_launcherBackendService = launcherBackendService;
			_launcherMetadata = launcherMetadata;
			_settingsService = settingsService;
			_multichannelDownloaderFactory = multichannelDownloaderFactory;
			_consistencyControlService = consistencyControlService;
			_logger = logger;
		}

		public async Task<LauncherDistribResponseData> CheckForUpdate(CancellationToken cancellationToken = default)
		{
			LauncherDistribResponseData distrib;
			try
			{
				distrib = await _launcherBackendService.GetLauncherDistrib(cancellationToken);
			}
			catch (Exception e) when (!(e is OperationCanceledException))
			{
				_logger.LogError(e, "Checking the launcher updates failed");
				throw new UpdateServiceException(JalmetraExceptionCode.ErrorWhenCheckingTheLauncherUpdates, e.Message);
			}

			// A deprecated launcher is answered without a distrib.
			if (distrib == null)
				throw new UpdateServiceException(JalmetraExceptionCode.WrongResponseWhenCheckingTheLauncherDistrib,
					_launcherMetadata.LauncherVersion.ToString());
			// An equal or older version returns null, which means there is no update.
			return distrib.Version > _launcherMetadata.LauncherVersion ? distrib : null;
		}

		public async Task<string> DownloadUpdate(LauncherDistribResponseData distrib, Action<long, long> onProgress,
			CancellationToken cancellationToken = default)
		{
			// The file is named after the last segment of the download URI. For example,
			// ".../LauncherSetup.exe" becomes "LauncherSetup.exe" inside the temp folder.
			var distribFilePath = Path.Combine(_settingsService.LauncherTempDir, Path.GetFileName(distrib.DownloadUri));
			Directory.CreateDirectory(_settingsService.LauncherTempDir);
			try
			{
				// The downloader is disposed before the hash check runs.
				using (var downloader = _multichannelDownloaderFactory.Create(_settingsService.ChannelSettings))
				{
					await downloader.DownloadAsync(distrib.DownloadUri, distribFilePath, onProgress, false, cancellationToken);
				}

				// The hash check runs on the thread pool, so a large file does not block the
				// caller's thread.
				await Task.Run(() => _consistencyControlService.EnsureConsistencyByHash(distribFilePath, distrib.Hash, null, cancellationToken), cancellationToken);
			}
			catch (Exception e) when (!(e is OperationCanceledException))
			{
				_logger.LogError(e, "Getting the launcher distrib {Version} failed", distrib.Version);
				// A partial or mismatched file is deleted before the error is rethrown. A
				// cancelled download skips this block and leaves its file.
				File.Delete(distribFilePath);
				throw new UpdateServiceException(JalmetraExceptionCode.ErrorWhileGettingLauncherDistrib, distrib.Version.ToString(), e.Message);
			}

			return distribFilePath;
		}

		public void StartUpdate(string distribFilePath)
		{
			_logger.LogInformation("Starting the launcher distrib {Path}", distribFilePath);
			Process.Start(distribFilePath);
		}
	}
}
