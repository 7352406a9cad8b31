/*
 * States of the game update service; Idle is zero and the rest follow in the order declared.
 */
namespace Eft.Launcher.Services.UpdateServices
{
  public enum GameUpdateServiceState : int
  {
    Idle
    , CheckingForUpdate
    , DownloadingUpdate
    , Pause
    , InstallingUpdate
    , RepairingGame
    , ConsistencyChecking
    , UpdateError
    , CreatingUpdate
    , CheckingUpdateHash
  }
}
