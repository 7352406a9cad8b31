/*
 * Creates the game service that tracks one branch's game.
 */
using Eft.Launcher.Services.GameService;
using Eft.Launcher.Services.SettingsService;

namespace PriteRix.Services.GameService
{
    public interface IGameServiceFactory
    {
        IGameService CreateGameService(Branch branch);
    }
}
