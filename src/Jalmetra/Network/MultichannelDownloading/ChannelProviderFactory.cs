/*
 * Builds a ChannelProvider for one downloader from its monitor, channels and context, and gives
 * each provider the same options instance that was passed to the factory's constructor.
 */
using System.Collections.Generic;

namespace Jalmetra.Network.MultichannelDownloading
{
    internal class ChannelProviderFactory : IChannelProviderFactory
    {
        private readonly MultichannelDownloaderOptions _options;

        public ChannelProviderFactory(MultichannelDownloaderOptions options)
        {
            _options = options;
        }

        public IChannelProvider Create(IChannelMonitor channelQualityMonitor, IReadOnlyCollection<IChannel> channels, MultichannelDownloaderContext context)
        {
            return new ChannelProvider(channelQualityMonitor, channels, _options, context);
        }
    }
}
