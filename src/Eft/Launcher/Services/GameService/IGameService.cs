using System;

namespace Eft.Launcher.Services.GameService
{
    public interface IGameService : IDisposable
    {
        GameState GameState { get; }

        JalmetraVersion GameVersion { get; }

        event Action OnLicenseAgreementAccepted;

        void CloseGame();

        void AcceptLicenseAgreement();

        void Init();
    }
}
