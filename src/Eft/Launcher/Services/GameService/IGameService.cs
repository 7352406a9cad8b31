using System;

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
    }
}
