/*
 * Event data for a game state change, holding the state before and after, both fixed when it is
 * built.
 */
using System;

namespace Eft.Launcher.Services.GameService
{
  public class GameStateChangedEventArgs : EventArgs
  {
    private readonly GameState _oldState;
    private readonly GameState _newState;

    public GameState OldState => _oldState;
    public GameState NewState => _newState;

    public GameStateChangedEventArgs(GameState oldState, GameState newState)
    {
      _oldState = oldState;
      _newState = newState;
    }
  }
}
