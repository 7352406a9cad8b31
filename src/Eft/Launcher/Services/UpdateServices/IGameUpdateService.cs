using System;
using Eft.Launcher.Services.SettingsService;

namespace Eft.Launcher.Services.UpdateServices
{
    public interface IGameUpdateService : IDisposable
    {
        GameUpdateState State { get; }

        JalmetraVersion VersionToUpdate { get; }

        Progress Progress { get; }

        event Action<Branch, GameUpdateState> OnStateChanged;
    }
}
