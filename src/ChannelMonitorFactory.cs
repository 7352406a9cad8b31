/*
 * Builds the channel monitor: each Create call returns a new SpareNodeMonitor for the given
 * channels and context, sharing the options passed to the constructor.
 */
using System.Collections.Generic;
using Jalmetra.Network.MultichannelDownloading;

class ChannelMonitorFactory : IChannelMonitorFactory
{
    private readonly MultichannelDownloaderOptions _options;

    public ChannelMonitorFactory(MultichannelDownloaderOptions options)
    {
        _options = options;
    }

    public IChannelMonitor Create(IReadOnlyCollection<IChannel> channels, MultichannelDownloaderContext context)
    {
        return new SpareNodeMonitor(_options, channels, context);
    }
}
