/*
 * Queue states in status messages; Unknown is the zero default.
 */
namespace Eft.Launcher.Services.BackendService.WebSocket.Messages
{
  public enum QueueStatus
  {
    Unknown,
    InQueue,
    LoggedIn
  }
}
