/*
 * Registers the multichannel downloader services as singletons; the options object is built once,
 * passed to the optional configureOptions callback and shared by every consumer.
 */
using System;
using Microsoft.Extensions.DependencyInjection;

namespace Jalmetra.Network.MultichannelDownloading
{
    public static class DiExtensions
    {
        public static IServiceCollection AddMultichannelDownloading(this IServiceCollection services, Action<MultichannelDownloaderOptions> configureOptions=null)
        {
            // With no callback, the options keep their default values.
            var options = new MultichannelDownloaderOptions();
            configureOptions?.Invoke(options);
            return services.AddSingleton(options)
                .AddSingleton<IChannelFactory, SchemeChannelFactory>()
                .AddSingleton<IChannelMonitorFactory, ChannelMonitorFactory>()
                .AddSingleton<IChannelProviderFactory, ChannelProviderFactory>()
                .AddSingleton<IMultichannelDownloaderFactory, MultichannelDownloaderFactory>()
                .AddSingleton<IMcdConsistencyChecker, McdConsistencyChecker>();
        }
    }
}
