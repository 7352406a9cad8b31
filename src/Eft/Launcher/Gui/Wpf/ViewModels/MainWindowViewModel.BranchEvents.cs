/*
 * Handles launcher events tied to a game branch: logging out, switching branches, offering to
 * uninstall a removed branch, reacting to consistency-check results and locked files, sending
 * feedback, clearing the temp folder and choosing the game folder. State comes from
 * _settingsService and the selected Branch with its GameUpdateService. Dialogs ask for
 * confirmation before logging out during an install, uninstalling and deleting the temp folder.
 * The async void handlers other than OnFileInUse catch their own exceptions and log them, because
 * a fault escaping them reaches no awaiting caller.
 */
using Eft.Launcher;
using Eft.Launcher.Logging;
using Eft.Launcher.Services.DialogService;
using Eft.Launcher.Services.SettingsService;
using Microsoft.Extensions.Logging;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace Eft.Launcher.Gui.Wpf.ViewModels
{
  public partial class MainWindowViewModel : WindowViewModelBase
  {
    private async void LogOutWithConfirmation(object sender, HandledEventArgs e)
    {
      this.LogJsDotNetCall(Array.Empty<object>());
      try
      {
        Eft.Launcher.Services.SettingsService.Branch branch;
        // Confirmation is asked only while the selected branch is installing an update; a negative
        // answer leaves the user logged in. If no branch is selected, logout proceeds directly.
        if (_settingsService.TryGetSelectedBranch(out branch) && branch.GameUpdateState == GameUpdateState.InstallingUpdate)
        {
          if (await this.Dialogs.ShowDialog(DialogWindowMessage.AbortTheInstallationProcess, Array.Empty<string>()) == DialogResult.Positive)
          {
            await this.Authentication.LogOut();
            // ReturnToLogin runs only after LogOut completes, so a failing LogOut goes to the
            // catch and the view stays as it is.
            this.ReturnToLogin();
          }
        }
        else
        {
          await this.Authentication.LogOut();
          this.ReturnToLogin();
        }
      }
      catch (Exception ex)
      {
        this.Logger.LogError(ex, "Update before close failed", Array.Empty<object>());
        await this.Dialogs.ShowException(ex);
      }
    }

    private async void OnSelectedBranchChanged(
      Eft.Launcher.Services.SettingsService.Branch oldBranch,
      Eft.Launcher.Services.SettingsService.Branch newBranch)
    {
      // oldBranch is null-checked, so with no previous branch neither condition holds. A suspended
      // old branch gets a revocation notice before the new one loads.
      if (oldBranch?.BranchParticipationStatus == BranchParticipationStatus.Suspended)
      {
        await this.Dialogs.ShowDialog(DialogWindowMessage.YourParticipationInBranchHasBeenRevoked, new string[1]
        {
          oldBranch.Name
        });
      }
      // InitAsync is called for the new branch only when the previous branch's update service had
      // been initialized. A cancellation is only logged, while other failures are also shown.
      if (oldBranch?.GameUpdateService.IsInitialized == true)
      {
        try
        {
          await this.InitAsync(newBranch, true);
        }
        catch (OperationCanceledException)
        {
          this.Logger.LogInformation("Cancel branch loading", Array.Empty<object>());
        }
        catch (Exception ex)
        {
          this.Logger.LogError(ex, "Branch loading failed", Array.Empty<object>());
          await this.Dialogs.ShowException(ex);
        }
      }
    }

    private async void UninstallBranch(Eft.Launcher.Services.SettingsService.Branch branch)
    {
      try
      {
        string path = branch.GetGameUninstallFilePath();
        // The && short-circuits: no dialog appears unless the uninstaller file exists, and it is
        // started only on a positive answer. Failures are logged but not shown.
        if (File.Exists(path) && await this.Dialogs.ShowDialog(DialogWindowMessage.TheBranchNoLongerExists, new string[1]
        {
          branch.Name
        }) == DialogResult.Positive)
          Process.Start(path);
      }
      catch (Exception ex)
      {
        this.Logger.LogError(ex, "Uninstall failed", new object[1]
        {
          branch?.Name
        });
      }
    }

    private async void OnConsistencyCheckingDone(
      Eft.Launcher.Services.SettingsService.Branch branch,
      Eft.Launcher.Services.UpdateServices.ConsistencyCheckingResult result)
    {
      try
      {
        int? steamAppId;
        // The repair prompt needs all four: Steam mode, the default branch, a Steam app id and a
        // failed check.
        if (SteamArgs.IsEnabled && branch.IsDefault)
        {
          steamAppId = branch.Game.SteamAppId;
          if (steamAppId.HasValue && !result.IsSuccess)
            await this.ShowSteamRepairDialog(DialogWindowMessage.GameInSteamNeedRepair);
        }
      }
      catch (Exception ex)
      {
        this.Logger.Exception(ex, "Fail on consistency checking done", Array.Empty<object>());
        await this.Dialogs.ShowException(ex);
        // Any failure here closes the window after the error is shown.
        this.WindowDelegate.Close();
      }
    }

    private async void OnFileInUse(string fileName, HandledEventArgs args)
    {
      // An event already handled elsewhere is skipped. It is marked handled before the dialog, while the raiser still
      // waits (a mark set after the first await reaches nobody); the update stops with its error whatever the answer.
      if (args.Handled)
        return;
      args.Handled = true;
      await this.Dialogs.ShowDialog(DialogWindowMessage.FileUsedByAnotherProcessAndCannotBeUpdated, new string[1]
      {
        fileName
      });
    }

    private async Task SendFeedback()
    {
      this.WindowDelegate.RestoreWindow();
      Eft.Launcher.Services.SettingsService.Branch branch = this._settingsService.SelectedGame.SelectedBranch;
      // Only branches whose feedback is Required open the form; otherwise the call just restores
      // the window.
      if (branch.FeedbackBehavior == FeedbackBehavior.Required)
      {
        try
        {
          // The form data is fetched first, so a failed fetch also lands in the catch.
          await this.Dialogs.ShowFeedbackWindow(await branch.SiteCommunicationService.GetFeedbackFormData());
        }
        catch (Exception ex)
        {
          this.Logger.LogError(ex, "Feedback failed", Array.Empty<object>());
          await this.Dialogs.ShowException(ex);
        }
      }
    }

    private async Task ClearTempDirectory(bool recreateDirectory)
    {
      DirectoryInfo dirTempInfo = new DirectoryInfo(this._settingsService.LauncherTempDir);
      // Nothing is deleted unless the folder exists and the user agrees; errors from Delete
      // propagate to the caller.
      if (dirTempInfo.Exists && await this.Dialogs.ShowDialog(DialogWindowMessage.DoYouWantToClearDirectory, new string[1]
      {
        dirTempInfo.FullName
      }) == DialogResult.Positive)
      {
        Directory.Delete(this._settingsService.LauncherTempDir, true);
        if (recreateDirectory)
          Directory.CreateDirectory(this._settingsService.LauncherTempDir);
      }
    }

    private async Task<bool> SelectGameDirectory(Eft.Launcher.Services.SettingsService.Branch branch)
    {
      string gameRootDir = branch.GetGameRootDir();
      string gameRootPath = string.IsNullOrWhiteSpace(gameRootDir) ? branch.GetDefaultGameRootDir() : gameRootDir;
      while (true)
      {
        // The dialog reopens at the last chosen path until that folder contains the branch's game
        // file; a null result means the user cancelled.
        gameRootPath = await this.ShowSelectGameFolderDialog(gameRootPath);
        if (gameRootPath == null)
          return false;
        if (File.Exists(Path.Combine(gameRootPath, branch.Game.Path)))
          break;
        await this.Dialogs.ShowDialog(DialogWindowMessage.IsNotGameDirectory, new string[1]
        {
          gameRootPath
        });
      }
      // The current operation is cancelled before the root folder changes under it.
      branch.GameUpdateService.CancelCurrentOperation();
      try
      {
        await this.Permissions.AssignFullPermissions(gameRootPath);
        branch.SetGameRootDir(gameRootPath);
        branch.GameUpdateService.UpdateInstallationInfo();
        await branch.GameUpdateService.UpdateFirewallRulesAsync();
        branch.GameUpdateService.CheckConsistency(PriteRix.Services.UpdateServices.ConsistencyCheckingMode.FullChecking, false);
      }
      catch (Win32Exception)
      {
        return false;
      }
      return true;
    }
  }
}
