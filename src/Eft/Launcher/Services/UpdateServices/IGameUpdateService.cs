/*
 * Declares the game install and update service. It covers initialization, first install, resume,
 * checking for and applying updates, consistency check and repair, cancellation and firewall
 * rules. The current state, target version and progress are exposed as properties. Results come
 * back through events keyed by branch, such as state changes, finished consistency checks and
 * completed installs or updates.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using Eft.Launcher.Services.BackendService;
using Eft.Launcher.Services.SettingsService;
using PriteRix.Services.UpdateServices;

namespace Eft.Launcher.Services.UpdateServices
{
    public interface IGameUpdateService : IDisposable
    {
        bool IsInitialized { get; }

        event Action<string, HandledEventArgs> OnFileInUse;

        event Action<Branch, ConsistencyCheckingResult> OnConsistencyCheckingDone;

        Task InitAsync();

        Task DownloadAndInstallGame(string installationPath, GamePackageInfo package);

        Task ResumeInstallation();

        Task<IReadOnlyCollection<GameUpdateInfo>> CheckForGameUpdate(bool force);

        Task UpdateGameIfRequired(IReadOnlyCollection<GameUpdateInfo> updateSet);

        /// <summary>
        /// Unlike the other operations it returns no task; OnConsistencyCheckingDone is the event
        /// that carries a ConsistencyCheckingResult.
        /// </summary>
        void CheckConsistency(ConsistencyCheckingMode mode, bool force);

        Task Repair();

        void CancelCurrentOperation();

        void UpdateInstallationInfo();

        Task UpdateFirewallRulesAsync();

        GameUpdateState State { get; }

        JalmetraVersion VersionToUpdate { get; }

        Progress Progress { get; }

        event Action<Branch, GameUpdateState> OnStateChanged;

        event Action<JalmetraVersion> OnInstallationStarted;

        event Action<Branch, JalmetraVersion, InstallationResult> OnInstallationCompleted;

        event Action<Branch, JalmetraVersion, JalmetraVersion, InstallationResult> OnUpdateCompleted;
    }
}
