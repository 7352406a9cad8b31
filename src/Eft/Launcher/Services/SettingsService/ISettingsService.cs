/*
 * Contract for the launcher's settings: the games and branches, the selected game and branch,
 * folders, language, system info checksum, account and login. It also holds the backend and auth
 * center addresses, download channels, report size limits, the ping timeout, the game executable
 * and the page addresses. Save persists the changes, and events tell when the user profile loads
 * and when the branch changes.
 */
using System;
using System.Collections.Generic;
using Jalmetra.Network.MultichannelDownloading;
using PriteRix.Services.BackendService;

namespace Eft.Launcher.Services.SettingsService
{
    public interface ISettingsService
    {
        event EventHandler OnUserProfileLoaded;

        event EventHandler<OnBranchChangedEventArgs> OnBranchChanged;

        IReadOnlyCollection<Game> Games { get; }

        Game SelectedGame { get; }

        Branch SelectedBranch { get; }

        bool TryGetSelectedBranch(out Branch branch);

        void ChangeGame(string gameName);

        void Save();

        /// <summary>
        /// Takes game descriptions from the backend and returns a read-only collection of branches.
        /// </summary>
        IReadOnlyCollection<Branch> ApplyGames(IEnumerable<GameDto> gameDtos);

        string GamesRootDir { get; set; }

        string LauncherTempDir { get; set; }

        string Language { get; set; }

        string SystemInfoChecksum { get; set; }

        Account Account { get; set; }

        string LoginOrEmail { get; set; }

        Uri LauncherBackendUri { get; }

        /// <summary>
        /// A list of backend addresses, besides the single LauncherBackendUri above.
        /// </summary>
        IReadOnlyList<Uri> LauncherBackendUris { get; }

        IReadOnlyList<Uri> AuthCenterUris { get; }

        IReadOnlyCollection<ChannelSettings> ChannelSettings { get; }

        long MaxBugReportSize { get; }

        long MaxCrashReportSize { get; }

        int PingTimeout { get; }

        /// <summary>
        /// The main executable's file name, relative to a game's folder under its root.
        /// </summary>
        string GameExecutable { get; }

        Uri InstallationPageUri { get; }

        Uri LicenseAgreementPageUri { get; }

        Uri MatchingConfigurationPageUri { get; }

        Uri ProgressBarPageUri { get; }

        Uri RequestRestartPageUri { get; }

        Uri SelectLanguagePageUri { get; }
    }
}
