/*
 * The game's states, from not installed to running, valued 0 to 3.
 */
namespace Eft.Launcher.Services.GameService
{
    public enum GameState
    {
        NotInstalled,
        ReadyToGame,
        Starting,
        InGame
    }
}
