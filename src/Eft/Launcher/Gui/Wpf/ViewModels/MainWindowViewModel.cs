/*
 * Menu actions for the main window: repairing game files, reselecting a branch's game folder,
 * changing the games root and launcher temp folders, and editing a branch's matching
 * configuration. Repair, folder verification and matching configuration run inside
 * ExecuteSingleQueueOperation with a cancel label. The two folder setters loop over a folder
 * picker until a valid choice is saved or the user stops. Each method is async void and catches
 * exceptions from its own body, logging them and showing them through Dialogs.
 */
using Eft.Launcher.Gui.Wpf.ViewModels;
using Eft.Launcher.Gui.Wpf.Views;
using Eft.Launcher.Services;
using DialogService = Eft.Launcher.Services.DialogService;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;

namespace Eft.Launcher.Gui.Wpf.ViewModels
{
    public partial class MainWindowViewModel : WindowViewModelBase
    {
        private async void RepairFilesAsync()
        {
            try
            {
                await ExecuteSingleQueueOperation(async token =>
                {
                    var selectedBranch = _settingsService.SelectedGame.SelectedBranch;
                    selectedBranch.GameService.CloseGame();
                    await selectedBranch.GameUpdateService.Repair();
                    // Release is reached only when Repair completes; if Repair throws, the
                    // exception leaves the operation instead.
                    token.Release();
                }, "Отмена проверки файлов");
            }
            catch (OperationCanceledException)
            {
                // Only cancellation is logged as a warning with no dialog; any other failure goes
                // to the general handler below.
                Logger.LogWarning("Проверка файлов была отменена пользователем");
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Ошибка при попытке запустить проверку файлов");
                await Dialogs.ShowException(ex);
            }
        }

        private async void VerifyGamesFolderAsync()
        {
            try
            {
                await ExecuteSingleQueueOperation(async token =>
                {
                    // Unlike RepairFilesAsync, a missing selected branch ends the operation
                    // quietly instead of being used directly.
                    if (!_settingsService.TryGetSelectedBranch(out var branch))
                        return;

                    branch.GameService.CloseGame();
                    await SelectGameDirectory(branch);
                }, "Отмена выбора папки игры");
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Ошибка при распаковке файлов во временную папку запуска");
                await Dialogs.ShowException(ex);
            }
        }

        private async void UpdateGamesRootDirectoryAsync()
        {
            try
            {
                var gamesRootDir = _settingsService.GamesRootDir;
                // GetValueOrDefault treats a null dialog result as a refusal and ends the loop.
                // Picking a folder whose normalized path equals the current setting also ends it,
                // with nothing changed. The dialog writes the choice back through ref, so a
                // rejected folder becomes the starting point of the next prompt.
                while (ShowSelectFolderDialog(ref gamesRootDir, "Выберите папку, в которую будут устанавливаться игры").GetValueOrDefault()
                    && Extensions.NormalizePath(gamesRootDir) != Extensions.NormalizePath(_settingsService.GamesRootDir))
                {
                    // Permissions are granted first and then verified. Only a folder that passes
                    // is saved; otherwise the no-access dialog is shown and the picker opens
                    // again.
                    await Permissions.AssignFullPermissions(gamesRootDir);

                    if (Permissions.CheckPermissions(gamesRootDir))
                    {
                        _settingsService.GamesRootDir = gamesRootDir;
                        break;
                    }

                    await Dialogs.ShowDialog(DialogService.DialogWindowMessage.NoAccessToTheFolder, gamesRootDir);
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Не получилось установить папку для игр");
                await Dialogs.ShowException(ex);
            }
        }

        private async void SetValidTempDirAsync()
        {
            try
            {
                var selectedTempDir = Extensions.NormalizePath(_settingsService.LauncherTempDir);
                while (ShowSelectFolderDialog(ref selectedTempDir, "Устанавливаю временную папку лаунчера. Мы будем распаковывать в нее файлы игры перед запуском. Если что-то пойдет не так вы сможете запустить самостоятельно с этой папки").GetValueOrDefault()
                    && Extensions.NormalizePath(selectedTempDir) != Extensions.NormalizePath(_settingsService.LauncherTempDir))
                {
                    // A folder is rejected if it does not exist, or if it is a drive root such as
                    // C:\ (length 3, which is not above 3). It is also rejected if the launcher
                    // directory starts with it, if it lies under the games root, or if any file
                    // exists in it or any subfolder. Empty subfolders are allowed.
                    if (!(Directory.Exists(selectedTempDir) && selectedTempDir.Length > 3 && !GetLauncherDirectory().StartsWith(selectedTempDir) && !selectedTempDir.StartsWith(_settingsService.GamesRootDir)
                        && !Directory.EnumerateFiles(selectedTempDir, "*", SearchOption.AllDirectories).Any()))
                    {
                        await Dialogs.ShowDialog(DialogService.DialogWindowMessage.NoAccessToTheFolder, selectedTempDir);
                        continue;
                    }

                    // Access is checked before ClearTempDirectory runs, so a folder that fails
                    // here is rejected without that call being made.
                    if (!Permissions.CheckPermissions(selectedTempDir))
                    {
                        await Dialogs.ShowDialog(DialogService.DialogWindowMessage.NoAccessToTheFolder, selectedTempDir);
                        continue;
                    }

                    // ClearTempDirectory runs while LauncherTempDir still holds the previous
                    // setting. That setting is replaced only after the new folder passes the final
                    // check.
                    await ClearTempDirectory(true);

                    // Unlike the games root, this folder must already pass the access check before
                    // full permissions are assigned and checked again.
                    await Permissions.AssignFullPermissions(selectedTempDir);
                    if (Permissions.CheckPermissions(selectedTempDir))
                    {
                        _settingsService.LauncherTempDir = selectedTempDir;
                        break;
                    }

                    await Dialogs.ShowDialog(DialogService.DialogWindowMessage.NoAccessToTheFolder, selectedTempDir);
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Не получилось установить временную папку");
                await Dialogs.ShowException(ex);
            }
        }

        private async void CreateExfilsFileAsync()
        {
            try
            {
                await ExecuteSingleQueueOperation(async (token) =>
                {
                    // The branch is read before the window opens, so the configuration goes to the
                    // branch that was selected when the operation started.
                    var selectedBranch = _settingsService.SelectedGame.SelectedBranch;
                    MatchingConfigurationWindow window = await MatchingConfigurationWindow.Create(ServiceProvider);
                    var result = await window.ShowDialogAsync();
                    // Only a Positive result sends window.MatchingConfiguration to the backend;
                    // any other result discards it.
                    if (result == DialogService.DialogResult.Positive)
                        await selectedBranch.GameBackendService.SetMatchingConfiguration(window.MatchingConfiguration);
                }, "Отменить создание файла");
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Ошибка при создании файла");
                await Dialogs.ShowException(ex);
            }
        }
    }
}
