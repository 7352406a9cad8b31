/*
 * Runs the main window's game update flows: a countdown after a failed game start, cancelling or
 * starting an update of a named game's selected branch, and the download/install button. Each flow
 * passes its work and a token to ExecuteSingleQueueOperation. The update and install flows
 * subscribe to the branch's GameUpdateService.OnStateChanged and release the token from that
 * handler. Work runs on the thread pool so callers return at once. OperationCanceledException is
 * ignored; other failures are logged and shown in a dialog.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Eft.Launcher.Gui.Wpf.ViewModels.Base;
using Eft.Launcher.Gui.Wpf.Views;
using Eft.Launcher.Services.SettingsService;
using Microsoft.Extensions.Logging;

namespace Eft.Launcher.Gui.Wpf.ViewModels
{
    public partial class MainWindowViewModel : WindowViewModelBase
    {
        private async void ShowGameStartCooldown()
        {
            // The counter is clamped to the last cooldown level. With three levels and a count of
            // 5, Min(5, 2) picks index 2, so later failures keep the longest countdown. The first
            // call uses index 0 because the increment comes after.
            WindowDelegate.DrawMainButtonCountdown(
                GameServiceExceptionCooldownLevels[System.Math.Min(GameServiceExceptionCooldownCounts,
                    GameServiceExceptionCooldownLevels.Length - 1)], true);
            GameServiceExceptionCooldownCounts++;

            await Dialogs.ShowDialog(
                Eft.Launcher.Services.DialogService.DialogWindowMessage
                    .TheGameCannotBeStartedPleaseTryAgainLater);
        }

        private void CancelGameUpdate(string gameName)
        {
            ThreadPool.QueueUserWorkItem(async _ =>
            {
                try
                {
                    // First throws if no game has this name, and the generic catch below logs that
                    // error and shows it. Here the branch is resolved before the operation is
                    // queued, while StartGameUpdate resolves it inside the operation.
                    var branch = _settingsService.Games.First(g => g.Name == gameName).SelectedBranch;

                    // The token is not used here; CancelCurrentOperation runs through Task.Run
                    // inside the queued operation.
                    await ExecuteSingleQueueOperation(
                        token => System.Threading.Tasks.Task.Run(branch.GameUpdateService.CancelCurrentOperation),
                        "cancel update before start");
                }
                catch (System.OperationCanceledException)
                {
                }
                catch (System.Exception ex)
                {
                    Logger.LogError(ex, "Failed to cancel updates");
                    await Dialogs.ShowException(ex);
                }
            });
        }

        private void StartGameUpdate(string gameName)
        {
            ThreadPool.QueueUserWorkItem(async _ =>
            {
                try
                {
                    await ExecuteSingleQueueOperation(async token =>
                        {
                            var branch = _settingsService.Games.First(g => g.Name == gameName).SelectedBranch;
                            try
                            {
                                var updateSet = await branch.GameUpdateService.CheckForGameUpdate(false);
                                // Subscribing after CheckForGameUpdate means only state changes
                                // raised during UpdateGameIfRequired reach the handler.
                                branch.GameUpdateService.OnStateChanged += OnStateChange;
                                await branch.GameUpdateService.UpdateGameIfRequired(updateSet);
                            }
                            finally
                            {
                                // The finally block detaches the local handler even when the check
                                // or the update throws, so no later state change calls Release on
                                // this token.
                                branch.GameUpdateService.OnStateChanged -= OnStateChange;
                            }

                            void OnStateChange(Branch b, GameUpdateState state)
                            {
                                // Release runs on every state change the service reports, not just
                                // the last one.
                                token.Release();
                            }
                        },
                        "update game if required");
                }
                catch (System.OperationCanceledException)
                {
                }
                catch (System.Exception ex)
                {
                    Logger.LogError(ex, "Failed to update game");
                    await Dialogs.ShowException(ex);
                }
            });
        }

        private async void DownloadInstallButton_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                await ExecuteSingleQueueOperation(
                    token =>
                    {
                        // The branch whose package, size and folder the installation window shows.
                        var selectedBranch = _settingsService.SelectedGame.SelectedBranch;

                        void OnStateChange(object updateSender, GameUpdateState state)
                        {
                            token.Release();
                        }

                        void ShowInstallationWindow()
                        {
                            var installationWindow = new InstallationWindow(_serviceProvider);
                            installationWindow.Owner = Application.Current.MainWindow;
                            // ShowDialog returns a nullable bool, and both null and false count as
                            // cancelled, so nothing is downloaded.
                            var dialogResult = installationWindow.ShowDialog();
                            if (!dialogResult.GetValueOrDefault())
                                return;

                            // The download is queued rather than awaited. The dispatcher task, and
                            // with it the queued operation, completes as soon as the dialog
                            // closes, while the download continues.
                            ThreadPool.QueueUserWorkItem(async _ =>
                            {
                                try
                                {
                                    // The handler is attached only after the dialog is confirmed,
                                    // and the finally block below detaches it whether the install
                                    // succeeds or fails.
                                    selectedBranch.GameUpdateService.OnStateChanged += OnStateChange;
                                    await selectedBranch.GameUpdateService.DownloadAndInstallGame(installationWindow.InstallationPath,
                                        installationWindow.DistribResponseData);
                                }
                                catch (System.ComponentModel.Win32Exception)
                                {
                                    // A Win32Exception is logged as a cancelled installation, the
                                    // same way as OperationCanceledException.
                                    Logger.LogWarning("Installation was canceled");
                                }
                                catch (System.OperationCanceledException)
                                {
                                    Logger.LogWarning("Installation was canceled");
                                }
                                catch (System.Exception ex)
                                {
                                    Logger.LogError(ex, "Failed to update game");
                                    await Dialogs.ShowException(ex);
                                }
                                finally
                                {
                                    selectedBranch.GameUpdateService.OnStateChanged -= OnStateChange;
                                }
                            });
                        }

                        // The window is built and shown on the UI thread through the dispatcher,
                        // and the returned Task lets the queued operation wait for the dialog.
                        return Application.Current.Dispatcher.InvokeAsync(ShowInstallationWindow).Task;
                    },
                    "update game if required");
            }
            catch (System.Exception ex)
            {
                // This catch covers opening the window only. Download failures are handled inside
                // the thread-pool callback.
                Logger.LogError(ex, "Failed to open installation window");
                await Dialogs.ShowException(ex);
            }
        }
    }
}
