/*
 * Empty base class that every WebSocket message type must derive from.
 */
namespace Eft.Launcher.Services.BackendService.WebSocket.Messages
{
  public abstract class WsMessage {}
}
