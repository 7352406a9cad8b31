/*
 * Each public method is called by page script and only forwards its arguments to the event of the
 * same name. With no subscriber the call does nothing, and the caller gets no result back, so any
 * answer reaches the page through the subscriber.
 */
using System;
using System.ComponentModel;
using System.Windows;
using CefSharp;

namespace Eft.Launcher.Gui.Wpf.CefEngine
{
    /// <summary>
    /// The main page's commands, bound for page script; each raises the event the main window's view model
    /// handles.
    /// </summary>
    public class CefAjaxCommandHandler
    {
        public event Action? OnRepairFiles;
        public event Action? OnVerifyGamesFolder;
        public event Action? OnChangeGamesRootDirectory;
        public event Action? OnChangeTempDirectory;
        public event Action? OnCreateExfilsFile;
        public event Action<string>? OnCancelGameUpdate;
        public event Action<string>? OnStartGameUpdate;
        public event Action<bool>? OnCheckForUpdates;
        public event Action<string>? OnShowLicenseAgreement;
        /// <summary>
        /// The script callback travels with the game name so the subscriber can answer the page
        /// after a language is picked.
        /// </summary>
        public event Action<string, IJavascriptCallback>? OnChangeGameLanguage;
        public event EventHandler<HandledEventArgs>? OnLogOut;
        public event RoutedEventHandler? OnDownloadInstall;

        public void RepairFiles() => OnRepairFiles?.Invoke();

        public void VerifyGamesFolder() => OnVerifyGamesFolder?.Invoke();

        public void ChangeGamesRootDirectory() => OnChangeGamesRootDirectory?.Invoke();

        public void ChangeTempDirectory() => OnChangeTempDirectory?.Invoke();

        public void CreateExfilsFile() => OnCreateExfilsFile?.Invoke();

        public void CancelGameUpdate(string gameName) => OnCancelGameUpdate?.Invoke(gameName);

        public void StartGameUpdate(string gameName) => OnStartGameUpdate?.Invoke(gameName);

        public void CheckForUpdates(bool quickCheck) => OnCheckForUpdates?.Invoke(quickCheck);

        public void ShowLicenseAgreement(string licenseText) => OnShowLicenseAgreement?.Invoke(licenseText);

        public void ChangeGameLanguage(string gameName, IJavascriptCallback callback) => OnChangeGameLanguage?.Invoke(gameName, callback);

        /// <summary>
        /// A new HandledEventArgs is made for each call, and its Handled flag is never read back
        /// here.
        /// </summary>
        public void LogOut() => OnLogOut?.Invoke(this, new HandledEventArgs());

        /// <summary>
        /// The event uses the WPF click signature so a button click handler can subscribe; the args
        /// carry no routed event.
        /// </summary>
        public void DownloadInstall() => OnDownloadInstall?.Invoke(this, new RoutedEventArgs());
    }
}
