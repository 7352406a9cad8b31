using System;
using System.Threading.Tasks;
using System.Windows;
using Eft.Launcher.Gui.Wpf.CefEngine;
using Eft.Launcher.Gui.Wpf.Views;
using Eft.Launcher.Services.AccessService;
using Eft.Launcher.Services.AuthService;
using Eft.Launcher.Services.BackendService;
using Eft.Launcher.Services.BugReportService;
using Eft.Launcher.Services.DialogService;
using Eft.Launcher.Services.GameService;
using Eft.Launcher.Services.SettingsService;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using PriteRix.Services.BackendService;
using Forms = System.Windows.Forms;

namespace Eft.Launcher.Gui.Wpf.ViewModels
{
    /// <summary>
    /// The main window's view model: its services, the page commands and the service events, each attached to the
    /// handler written for it in the other parts of this class.
    /// </summary>
    public partial class MainWindowViewModel : WindowViewModelBase
    {
        private readonly ISettingsService _settingsService;

        // The install and matching windows build their own view models from the service provider.
        private readonly IServiceProvider _serviceProvider;

        private IProgressWindowDelegate? _bugReportProgressWindow;

        public MainWindowViewModel(IServiceProvider serviceProvider)
            : base(serviceProvider)
        {
            _settingsService = serviceProvider.GetRequiredService<ISettingsService>();
            _serviceProvider = serviceProvider;
            Dialogs = serviceProvider.GetRequiredService<IDialogService>();
            Permissions = serviceProvider.GetRequiredService<IAccessService>();
            Authentication = serviceProvider.GetRequiredService<IAuthService>();

            CefAjaxCommandHandler = new CefAjaxCommandHandler();
            CefAjaxCommandHandler.OnRepairFiles += RepairFilesAsync;
            CefAjaxCommandHandler.OnVerifyGamesFolder += VerifyGamesFolderAsync;
            CefAjaxCommandHandler.OnChangeGamesRootDirectory += UpdateGamesRootDirectoryAsync;
            CefAjaxCommandHandler.OnChangeTempDirectory += SetValidTempDirAsync;
            CefAjaxCommandHandler.OnCreateExfilsFile += CreateExfilsFileAsync;
            CefAjaxCommandHandler.OnCancelGameUpdate += CancelGameUpdate;
            CefAjaxCommandHandler.OnStartGameUpdate += StartGameUpdate;
            CefAjaxCommandHandler.OnCheckForUpdates += HandleUpdateChecking;
            CefAjaxCommandHandler.OnShowLicenseAgreement += ShowLicenseAgreement;
            CefAjaxCommandHandler.OnChangeGameLanguage += CefAjaxCommandHandlerOnChangeGameLanguage;
            CefAjaxCommandHandler.OnLogOut += LogOutWithConfirmation;
            CefAjaxCommandHandler.OnDownloadInstall += DownloadInstallButton_OnClick;

            _settingsService.OnBranchChanged += OnBranchChanged;
            Authentication.OnAuthorizationError += OnAuthorizationError;
        }

        internal CefAjaxCommandHandler CefAjaxCommandHandler { get; }

        private IDialogService Dialogs { get; }

        private IAccessService Permissions { get; }

        private IAuthService Authentication { get; }

        private IMainWindowDelegate WindowDelegate { get; set; } = null!;

        /// <summary>
        /// Seconds the play button counts down after each failed start in a row.
        /// </summary>
        private int[] GameServiceExceptionCooldownLevels { get; } = { 10, 30, 60 };

        private int GameServiceExceptionCooldownCounts { get; set; }

        internal override async Task InitializeAsync(IWindowDelegate windowDelegate)
        {
            WindowDelegate = (IMainWindowDelegate)windowDelegate;
            await base.InitializeAsync(windowDelegate);
            await WindowDelegate.LoadAsync(LocalPages.Main.ToString());

            try
            {
                var profile = await _serviceProvider.GetRequiredService<ILauncherBackendService>().GetUserProfile();
                foreach (var obsoleteBranch in _settingsService.ApplyGames(profile?.Games ?? new GameDto[0]))
                    UninstallBranch(obsoleteBranch);
            }
            catch (Exception exception)
            {
                Logger.LogError(exception, "User profile loading failed");
            }

            foreach (var game in _settingsService.Games)
            {
                foreach (var branch in game.Branches)
                {
                    branch.GameUpdateService.OnStateChanged += OnGameUpdateStateChanged;
                    branch.GameUpdateService.OnConsistencyCheckingDone += OnConsistencyCheckingDone;
                    branch.GameUpdateService.OnFileInUse += OnFileInUse;
                    branch.GameService.OnGameStateChanged += OnGameStateChanged;
                    branch.GameService.OnGameClosedAsync += OnGameClosedAsync;
                    branch.BugReportService.OnBugReportSendingStarted += OnBugReportSendingStarted;
                    branch.BugReportService.OnBugReportSendingProgress += OnBugReportSendingProgress;
                    branch.BugReportService.OnBugReportSendingCompleted += OnBugReportSendingCompleted;
                }
            }

            try
            {
                if (_settingsService.TryGetSelectedBranch(out var branch))
                    await InitAsync(branch, true);
            }
            catch (Exception exception)
            {
                Logger.LogError(exception, "Branch loading failed");
                await Dialogs.ShowException(exception);
            }
        }

        /// <summary>
        /// A closed main window's view model stops handling the services' events (a new one is built after sign-in).
        /// </summary>
        protected override void OnClosing()
        {
            _settingsService.OnBranchChanged -= OnBranchChanged;
            Authentication.OnAuthorizationError -= OnAuthorizationError;
            foreach (var game in _settingsService.Games)
            {
                foreach (var branch in game.Branches)
                {
                    branch.GameUpdateService.OnStateChanged -= OnGameUpdateStateChanged;
                    branch.GameUpdateService.OnConsistencyCheckingDone -= OnConsistencyCheckingDone;
                    branch.GameUpdateService.OnFileInUse -= OnFileInUse;
                    branch.GameService.OnGameStateChanged -= OnGameStateChanged;
                    branch.GameService.OnGameClosedAsync -= OnGameClosedAsync;
                    branch.BugReportService.OnBugReportSendingStarted -= OnBugReportSendingStarted;
                    branch.BugReportService.OnBugReportSendingProgress -= OnBugReportSendingProgress;
                    branch.BugReportService.OnBugReportSendingCompleted -= OnBugReportSendingCompleted;
                }
            }
        }

        private void OnBranchChanged(object sender, OnBranchChangedEventArgs e)
        {
            OnSelectedBranchChanged((Branch)e.OldBranch, (Branch)e.NewBranch);
        }

        /// <summary>
        /// An install, update, check or repair reaches the page: the games are drawn again with their state and progress.
        /// </summary>
        private void OnGameUpdateStateChanged(Branch branch, GameUpdateState state)
        {
            WindowDelegate.RedrawGames(false);
        }

        /// <summary>
        /// A start that ends anywhere but in the game failed (the checks before the start throw without a state change).
        /// </summary>
        private void OnGameStateChanged(Branch branch, GameState oldState, GameState newState)
        {
            if (oldState == GameState.Starting && newState != GameState.InGame)
                ShowGameStartCooldown();
        }

        /// <summary>
        /// After the game exits the branch may ask for feedback.
        /// </summary>
        private Task OnGameClosedAsync(ProcessLifecycleInformation information)
        {
            return SendFeedback();
        }

        /// <summary>
        /// While a branch's bug report is sent (the crash report after the game closes) the progress window shows the
        /// step and its progress, and closes when the sending ends.
        /// </summary>
        private void OnBugReportSendingStarted(object sender, EventArgs e)
        {
            _bugReportProgressWindow = Application.Current.Dispatcher.Invoke(() =>
            {
                var window = new ProgressWindow(ServiceProvider) { Owner = Application.Current.MainWindow };
                window.Show();
                return window;
            });
        }

        private void OnBugReportSendingProgress(object sender, BugReportSendingProgressArgs e)
        {
            // The message goes with each step: what the page missed while it loaded is drawn by the next one.
            _bugReportProgressWindow?.SetMessage(e.State == BugReportSendingState.SendingReport ? ProgressWindowMessage.UploadingBugReport : ProgressWindowMessage.CollectingServerAvailabilityInfo);
            _bugReportProgressWindow?.SetProgress(e.Progress);
        }

        private void OnBugReportSendingCompleted(object sender, BugReportSendingArgs e)
        {
            var window = _bugReportProgressWindow;
            _bugReportProgressWindow = null;
            Application.Current.Dispatcher.Invoke(() => window?.Close());
        }

        /// <summary>
        /// The session could not be renewed: the user signs in again.
        /// </summary>
        private void OnAuthorizationError(AuthServiceException exception)
        {
            Logger.LogWarning(exception, "The session has ended");
            ReturnToLogin();
        }

        /// <summary>
        /// After sign-out the sign-in window replaces this one; it is shown and made the main window before this one
        /// closes, so the application always has one open. Only the window that is still the main window switches.
        /// </summary>
        private void ReturnToLogin()
        {
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (!ReferenceEquals(Application.Current.MainWindow, WindowDelegate))
                    return;
                var loginWindow = new LoginWindow(ServiceProvider, true);
                loginWindow.Show();
                Application.Current.MainWindow = loginWindow;
                WindowDelegate.Close();
            }));
        }

        private static string GetLauncherDirectory()
        {
            return Extensions.NormalizePath(AppDomain.CurrentDomain.BaseDirectory);
        }

        /// <summary>
        /// A folder picker on the UI thread; on OK the chosen folder is written back to <paramref name="path"/>.
        /// </summary>
        private bool? ShowSelectFolderDialog(ref string path, string description)
        {
            string selectedPath = path;
            bool? result = Application.Current.Dispatcher.Invoke(() =>
            {
                using (var dialog = new Forms.FolderBrowserDialog { SelectedPath = selectedPath, Description = description, ShowNewFolderButton = true })
                {
                    if (dialog.ShowDialog() != Forms.DialogResult.OK)
                        return false;
                    selectedPath = dialog.SelectedPath;
                    return true;
                }
            });
            path = selectedPath;
            return result;
        }

        private Task ShowSteamRepairDialog(DialogWindowMessage message)
        {
            return Dialogs.ShowDialog(message);
        }
    }
}
