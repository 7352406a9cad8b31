using System;

namespace Eft.Launcher.Services.BackendService
{
    public interface IGameBackendService : IDisposable
    {
    }
}
