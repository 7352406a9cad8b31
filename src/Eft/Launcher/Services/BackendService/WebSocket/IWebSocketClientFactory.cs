/*
 * Creates WebSocket channels to a URI, with an optional cancellation token and a callback that can
 * change the settings first.
 */
using System;
using System.Threading;
using Eft.Launcher.Services.BackendService.WebSocket.Settings;

namespace Eft.Launcher.Services.BackendService.WebSocket
{
  public interface IWebSocketClientFactory
  {
    IWebSocketChannel CreateChannel(Uri channelUri, CancellationToken cancellationToken = default,
                                    Action<WebSocketSettings> configureSettings = null);
  }
}
