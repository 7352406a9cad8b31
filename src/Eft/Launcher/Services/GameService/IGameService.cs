/*
 * Contract for the game: its state and version, a license agreement step, and starting and closing
 * it. It has events for a state change (a branch and two states) and for the process's exit with
 * its lifecycle information.
 */
using System;
using Eft.Launcher.Services.SettingsService;
using System.Threading.Tasks;

namespace Eft.Launcher.Services.GameService
{
    public interface IGameService : IDisposable
    {
        void CloseGame();

        void AcceptLicenseAgreement();

        void Init();

        GameState GameState { get; }

        JalmetraVersion GameVersion { get; }

        event Action OnLicenseAgreementAccepted;

        event Action<Branch, GameState, GameState> OnGameStateChanged;
        event Func<ProcessLifecycleInformation, Task> OnGameClosedAsync;

        bool CheckGameIsInstalled();

        Task StartGameAsync();
    }
}
