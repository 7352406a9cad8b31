/*
 * Callback that receives the Game that was updated.
 */
namespace Eft.Launcher.Services.SettingsService
{
    public delegate void GameUpdatedEventHandler(Game game);
}
