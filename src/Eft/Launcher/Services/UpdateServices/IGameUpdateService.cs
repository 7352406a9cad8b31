using System;
using System.ComponentModel;
using System.Threading.Tasks;
using Eft.Launcher.Services.BackendService;
using Eft.Launcher.Services.SettingsService;

namespace Eft.Launcher.Services.UpdateServices
{
    public interface IGameUpdateService : IDisposable
    {
        GameUpdateState State { get; }

        JalmetraVersion VersionToUpdate { get; }

        Progress Progress { get; }

        event Action<Branch, GameUpdateState> OnStateChanged;

        bool IsInitialized { get; }

        event Action<string, HandledEventArgs> OnFileInUse;

        Task InitAsync();

        Task DownloadAndInstallGame(string installationPath, GamePackageInfo package);

        Task ResumeInstallation();

        Task Repair();

        void CancelCurrentOperation();

        void UpdateInstallationInfo();

        Task UpdateFirewallRulesAsync();
    }
}
