/*
 * Creates a game backend service for the given branch.
 */
using Eft.Launcher.Services.SettingsService;

namespace Eft.Launcher.Services.BackendService
{
    public interface IGameBackendServiceFactory
    {
        IGameBackendService CreateGameBackendService(Branch branch);
    }
}
