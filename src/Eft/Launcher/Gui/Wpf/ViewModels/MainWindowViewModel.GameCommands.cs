/*
 * Handles the main window's game commands: consistency checks, switching the game, showing the
 * license, pressing play, and preparing a branch. Most handlers push their work onto the thread
 * pool so the caller returns at once. Any failure inside that work is logged and shown through the
 * dialog service rather than reaching the caller. InitAsync is the exception: the caller awaits it
 * directly, and its failures reach the caller.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PriteRix.Services.UpdateServices;
using CefSharp;
using Eft.Launcher.Services.DialogService;
using Eft.Launcher.Services.SettingsService;
using JetBrains.Annotations;
using Microsoft.Extensions.Logging;

namespace Eft.Launcher.Gui.Wpf.ViewModels
{
    public partial class MainWindowViewModel : WindowViewModelBase
    {
        /// <summary>
        /// Checks the game files of the currently selected branch, quickly or in full depending on
        /// quickCheck.
        /// </summary>
        private void HandleUpdateChecking(bool quickCheck)
        {
            ThreadPool.QueueUserWorkItem(async _ =>
            {
                try
                {
                    ConsistencyCheckingMode mode = quickCheck ?
                        ConsistencyCheckingMode.Quick :
                        ConsistencyCheckingMode.Full;

                    // If no branch is selected, no check runs and nothing is reported.
                    if (_settingsService.TryGetSelectedBranch(out var branch))
                        branch.GameUpdateService.CheckConsistency(mode, false);
                }
                catch (Exception ex)
                {
                    Logger.LogError(ex, "Restart update checking failed");
                    await Dialogs.ShowException(ex);
                }
            });
        }

        /// <summary>
        /// Switches the settings to the named game and then notifies the page through the given
        /// callback.
        /// </summary>
        private void CefAjaxCommandHandlerOnChangeGameLanguage(string gameName, IJavascriptCallback callback)
        {
            ThreadPool.QueueUserWorkItem(async _ =>
            {
                try
                {
                    _settingsService.ChangeGame(gameName);
                }
                catch (Exception ex)
                {
                    Logger.LogError(ex, "Changing game to {NewGameName} failed", gameName);
                    await Dialogs.ShowException(ex);
                }
                finally
                {
                    // The page is called back whether or not the game change succeeded, so it can
                    // refresh its state either way; the games are drawn again first.
                    WindowDelegate.RedrawGames(false);
                    if (callback.CanExecute)
                        await callback?.ExecuteAsync();
                }
            });
        }

        private void ShowLicenseAgreement(string licenseText)
        {
            ThreadPool.QueueUserWorkItem(async _ =>
            {
                try
                {
                    await Dialogs.ShowLicenseAgreementWindow(licenseText);
                }
                catch (Exception ex)
                {
                    Logger.LogError(ex, StringTable.grq(34898));
                    await Dialogs.ShowException(ex);
                }
            });
        }

        [UsedImplicitly]
        public void HandleClickOnPlayButton(string gameName)
        {
            // The async lambda becomes an async void delegate, so every failure has to be caught
            // inside it.
            ThreadPool.QueueUserWorkItem(async _ =>
            {
                try
                {
                    // First throws if no game has this name; the general catch below then logs
                    // that error and shows it.
                    var branch = _settingsService.Games.First(g => g.Name == gameName).SelectedBranch;

                    // Every state change of the update service releases the queue token, so an
                    // operation that stays in progress does not keep blocking the queue.
                    await ExecuteSingleQueueOperation(async token =>
                    {
                        void UpdateServiceOnStateChanged(Branch b, GameUpdateState s) => token.Release();

                        branch.GameUpdateService.OnStateChanged += UpdateServiceOnStateChanged;

                        try
                        {
                            await branch.GameUpdateService.ResumeInstallation();
                        }
                        finally
                        {
                            // Unsubscribing in finally keeps the handler from releasing the token
                            // after this operation has ended, even if resuming throws.
                            branch.GameUpdateService.OnStateChanged -= UpdateServiceOnStateChanged;
                        }
                    }, StringTable.grq(35682));
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception ex)
                {
                    Logger.LogError(ex, "Launch process failed");
                    await Dialogs.ShowException(ex);
                }
            });
        }

        /// <summary>
        /// If the game requires it, the license must be accepted before the game and update
        /// services are initialised. Declining logs the user out, returns to the login screen and
        /// skips all initialisation.
        /// </summary>
        public async Task InitAsync(Branch branch, bool redrawGames = false)
        {
            if (branch.Game.IsLegalCheckRequired)
            {
                var result = await this.Dialogs.ShowLicenseAgreementWindow(null);
                if (result != DialogResult.Positive)
                {
                    await this.Authentication.LogOut();
                    this.ReturnToLogin();
                    return;
                }

                branch.GameService.AcceptLicenseAgreement();
            }

            // This runs only after the agreement has been accepted or when none is required. The
            // update service is initialised after the game service.
            branch.GameService.Init();
            await branch.GameUpdateService.InitAsync();
            if (redrawGames)
                this.WindowDelegate.RedrawGames(false);
        }
    }
}
