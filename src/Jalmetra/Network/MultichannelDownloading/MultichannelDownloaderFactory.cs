/*
 * Each Create call numbers a new context and turns the accepted settings into channels. It wraps
 * the channels in a monitor and then in a provider, and passes all of them to a new downloader.
 * From then on, disposing the downloader disposes the provider and the monitor. The downloader is
 * announced through an event before it is returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Microsoft.Extensions.Logging;

namespace Jalmetra.Network.MultichannelDownloading
{
    /// <summary>
    /// Builds one downloader per call: a channel for every settings entry the channel factory
    /// accepts, the monitor over them and the provider that leases them.
    /// </summary>
    internal class MultichannelDownloaderFactory : IMultichannelDownloaderFactory
    {
        /// <summary>
        /// Static, so it is shared by all factory instances and ids are unique within the process;
        /// the first downloader gets id 1.
        /// </summary>
        private static int _lastId;

        private readonly IChannelFactory _channelFactory;
        private readonly IChannelMonitorFactory _channelMonitorFactory;
        private readonly IChannelProviderFactory _channelProviderFactory;
        private readonly MultichannelDownloaderOptions _options;
        private readonly ILogger _logger;

        public event Action<IMultichannelDownloader> OnMultichannelDownloaderCreated;

        public MultichannelDownloaderFactory(
            IChannelFactory channelFactory,
            IChannelMonitorFactory channelMonitorFactory,
            IChannelProviderFactory channelProviderFactory,
            MultichannelDownloaderOptions options,
            ILogger<MultichannelDownloader> logger)
        {
            _channelFactory = channelFactory;
            _channelMonitorFactory = channelMonitorFactory;
            _channelProviderFactory = channelProviderFactory;
            _options = options;
            _logger = logger;
        }

        public IMultichannelDownloader Create(IReadOnlyCollection<ChannelSettings> channelSettings)
        {
            var context = new MultichannelDownloaderContext(Interlocked.Increment(ref _lastId), _logger);
            // ToArray builds the channels once, so the monitor and the provider see the same
            // instances. Settings that the channel factory rejects are dropped, and an empty
            // result still goes on to build a monitor.
            IChannel[] channels = channelSettings
                .Where(_channelFactory.CanCreateChannelFor)
                .Select(settings => _channelFactory.CreateChannel(settings, context))
                .ToArray();
            var monitor = _channelMonitorFactory.Create(channels, context);
            IChannelProvider provider;
            try
            {
                provider = _channelProviderFactory.Create(monitor, channels, context);
            }
            catch
            {
                // If the provider can't be built, the monitor is disposed and the original failure
                // is rethrown.
                monitor.Dispose();
                throw;
            }

            var downloader = new MultichannelDownloader(context, monitor, provider, _options);
            // Subscribers run synchronously, before Create returns the downloader.
            OnMultichannelDownloaderCreated?.Invoke(downloader);
            return downloader;
        }
    }
}
