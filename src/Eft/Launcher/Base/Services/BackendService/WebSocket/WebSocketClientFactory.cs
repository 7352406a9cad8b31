/*
 * Builds WebSocket channels: each CreateChannel call starts from a new default settings object,
 * lets the caller change it, names a logger after the channel host and passes all of it to a new
 * WebSocketChannel.
 */
using Eft.Launcher.Services.BackendService.WebSocket;
using Eft.Launcher.Services.BackendService.WebSocket.Settings;
using Microsoft.Extensions.Logging;
using System;
using System.Threading;

namespace Eft.Launcher.Base.Services.BackendService.WebSocket
{
  public class WebSocketClientFactory : IWebSocketClientFactory
  {
    private readonly ILoggerFactory _loggerFactory;

    public WebSocketClientFactory(ILoggerFactory loggerFactory) => _loggerFactory = loggerFactory;

    public IWebSocketChannel CreateChannel(Uri channelUri
                                           , CancellationToken cancellationToken = default
                                           , Action<WebSocketSettings> configureSettings = null)
    {
      var settings = WebSocketSettings.Default;
      // A null callback keeps the defaults; changes reach only this channel because Default
      // returns a new instance on each read.
      configureSettings?.Invoke(settings);

      // The logger category is "WS " plus the host, so channels to the same host share one
      // category.
      var logger = _loggerFactory.CreateLogger("WS " + channelUri.Host);
      return new WebSocketChannel(channelUri, settings, cancellationToken, logger, null);
    }
  }
}
