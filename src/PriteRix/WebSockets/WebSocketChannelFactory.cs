/*
 * Builds a WebSocketChannel for a URI with the shared settings. The caller's token is passed
 * through so it can close the channel, and the logger category is the class name plus the URI
 * host.
 */
using System;
using System.Threading;
using Microsoft.Extensions.Logging;

namespace PriteRix.WebSockets
{
    internal class WebSocketChannelFactory : IWebSocketClientFactory
    {
        private readonly ILoggerFactory     _loggerFactory;
        private readonly WebSocketSettings  _settings;
        
        public WebSocketChannelFactory(ILoggerFactory loggerFactory, WebSocketSettings settings)
        {
            _loggerFactory = loggerFactory;
            _settings           = settings;
        }

        public IWebSocketChannel CreateChannel(Uri channelUri, CancellationToken cancellationToken = default)
        {
            // The name argument is left at its default; the channel names itself after the URI.
            return new WebSocketChannel(
                channelUri,
                _settings,
                cancellationToken,
                _loggerFactory.CreateLogger($"{nameof(WebSocketChannel)}_{channelUri.Host}")
            );
        }
    }
}
