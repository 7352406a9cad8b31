/*
 * Contract for obtaining an update service bound to one branch.
 */
using Eft.Launcher.Services.SettingsService;
using Eft.Launcher.Services.UpdateServices;

namespace PriteRix.Services.UpdateServices
{
    public interface IGameUpdateServiceFactory
    {
        IGameUpdateService CreateGameUpdateService(Branch branch);
    }
}
