/*
 * Drives the installation-location dialog. InitializeAsync fetches the selected branch's game
 * package and stores its RequiredFreeSpace in _installationSize. It then loads the installation
 * page into the window delegate and seeds the path with the branch's last game root, or the
 * default one. SelectGameFolder and Ok rely on _windowDelegate being assigned, so InitializeAsync
 * must run first. SelectGameFolder swaps the path and refreshes the space figures, and Ok checks
 * free space and the target directory before accepting and closing. Failures are logged and shown
 * through the dialog service.
 */
using Eft.Launcher.Gui.Wpf.Views;
using Eft.Launcher.Services.BackendService;
using Eft.Launcher.Services.DialogService;
using Eft.Launcher.Services.SettingsService;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Eft.Launcher.Gui.Wpf.ViewModels
{
    public class InstallationWindowViewModel : WindowViewModelBase
    {
        #region Private

        private readonly ISettingsService _settingsService;
        private readonly ILauncherBackendService _launcherBackendService;
        private readonly IDialogService _dialogService;
        private IInstallationWindowDelegate _windowDelegate;
        private long _installationSize;

        #endregion Private

        public InstallationWindowViewModel(IServiceProvider serviceProvider) : base(serviceProvider)
        {
            _settingsService = serviceProvider.GetRequiredService<ISettingsService>();
            _launcherBackendService = serviceProvider.GetRequiredService<ILauncherBackendService>();
            _dialogService = serviceProvider.GetRequiredService<IDialogService>();
        }

        internal override async Task InitializeAsync(IWindowDelegate windowDelegate)
        {
            try
            {
                // The cast throws if a different delegate kind is passed; the catch below then
                // shows the error and closes the window.
                _windowDelegate = (IInstallationWindowDelegate) windowDelegate;

                await base.InitializeAsync(windowDelegate);

                var selectedBranch = _settingsService.SelectedGame.SelectedBranch;

                var gamePackage = await _launcherBackendService.GetGamePackage(selectedBranch.Game.Name, selectedBranch.Name, new JalmetraVersion());

                if (gamePackage == null)
                    throw new Exception($@"No game package info for selected game branch");

                _installationSize = gamePackage.RequiredFreeSpace;

                await _windowDelegate.LoadAsync(_settingsService.InstallationPageUri.ToString());

                _windowDelegate.DistribResponseData = gamePackage;

                var lastInstallationPath = selectedBranch.GetGameRootDir();

                // A whitespace-only stored root counts as unset and falls back to the branch
                // default.
                _windowDelegate.InstallationPath = string.IsNullOrWhiteSpace(lastInstallationPath) ? selectedBranch.GetDefaultGameRootDir() : lastInstallationPath;

                // The available figure is -1 when the drive for the path cannot be resolved.
                _windowDelegate.UpdateInstallationInfo(_installationSize, GetAvailableDiskSpace(_windowDelegate.InstallationPath));
            }
            catch (Exception exception)
            {
                Logger.LogError(exception, $@"InstallationWindowController.Initialization");

                await _dialogService.ShowException(exception);

                // Any failure during setup ends with the window closed after the error has been
                // shown.
                Close();
            }
        }

        public void SelectGameFolder()
        {
            LogJsDotNetCall();

            // The folder picker runs on a pool thread, so this call returns at once;
            // SelectGameFolderInternal catches its own exceptions because it is async void.
            ThreadPool.QueueUserWorkItem(SelectGameFolderInternal);
        }

        private async void SelectGameFolderInternal(object state)
        {
            try
            {
                string newFolder = await ShowSelectGameFolderDialog(_windowDelegate.InstallationPath);
                // A null result leaves both the path and the displayed space figures unchanged.
                if (newFolder != null)
                {
                    _windowDelegate.InstallationPath = newFolder;

                    _windowDelegate.UpdateInstallationInfo(_installationSize, GetAvailableDiskSpace(newFolder));
                }
            }
            catch (Exception exception)
            {
                Logger.LogError(exception, $@"InstallationWindowController.SelectGameFolder");

                await _dialogService.ShowException(exception);
            }
        }

        public async void Ok()
        {
            LogJsDotNetCall();

            try
            {
                // Because an unresolvable drive reports -1, it fails this check for any
                // non-negative size; for example, a size of 30000000000 against -1 throws
                // NotEnoughDiskSpaceForInstallation.
                if (GetAvailableDiskSpace(_windowDelegate.InstallationPath) < _installationSize)
                    throw new JalmetraException(JalmetraExceptionCode.NotEnoughDiskSpaceForInstallation);

                if (await CanInstallToDirectory(_windowDelegate.InstallationPath, true))
                {
                    // Exists is checked first so that enumeration is not attempted on a folder
                    // that does not exist yet; Any stops at the first entry found.
                    if (Directory.Exists(_windowDelegate.InstallationPath) && Directory.EnumerateFileSystemEntries(_windowDelegate.InstallationPath).Any())
                    {
                        // Any answer other than Positive returns early and leaves the window open
                        // for another choice.
                        if (await _dialogService.ShowDialog(DialogWindowMessage.DirectoryNotEmpty, Extensions.WithoutLongPathPrefix(_windowDelegate.InstallationPath)) != DialogResult.Positive)
                            return;
                    }

                    // DialogResult is assigned through the application dispatcher, so the
                    // assignment runs on the UI thread.
                    Application.Current.Dispatcher.Invoke(() => _windowDelegate.DialogResult = true);
                    _windowDelegate.Close();
                }
            }
            catch (Exception exception)
            {
                Logger.LogError(exception, $@"InstallationWindowController.Ok");

                await _dialogService.ShowException(exception);
            }
        }

        /// <summary>
        /// Strips the long-path prefix and takes the path root, e.g. D:\Games\Tarkov becomes D:\.
        /// It compares that root case-insensitively with the names of ready drives and returns the
        /// matching drive's TotalFreeSpace. It returns -1 when nothing matches or an exception
        /// occurs.
        /// </summary>
        private long GetAvailableDiskSpace(string path)
        {
            // Set before the try so the catch can log the drive even when GetPathRoot throws.
            var drive = string.Empty;

            try
            {
                drive = Path.GetPathRoot(Extensions.WithoutLongPathPrefix(path));

                foreach (var driveInfo in DriveInfo.GetDrives())
                    if (driveInfo.IsReady && string.Equals(driveInfo.Name, drive, StringComparison.OrdinalIgnoreCase))
                        return driveInfo.TotalFreeSpace;
            }
            catch (Exception exception)
            {
                Logger.LogError(exception, "InstallationWindowController.GetAvailableDiskSpace: driver={0}", drive);
            }

            return -1;
        }
    }
}
