/*
 * Leases channels for a relative path to a tenant with an importance flag. A caller can wait
 * (blocking or as a task) or try once. OnChannelForLeaseAppeared is raised for subscribers, and
 * ResetErrors clears recorded errors.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Jalmetra.Network.MultichannelDownloading
{
    public interface IChannelProvider : IDisposable
    {
        event Action OnChannelForLeaseAppeared;
        int ChannelsCount { get; }
        int LeasedChannelsCount { get; }
        ILeasedChannel WaitForLeaseChannel(CancellationToken cancellationToken, string relativeUri, object tenant, bool isImportant);
        Task<ILeasedChannel> WaitForLeaseChannelAsync(CancellationToken cancellationToken, string relativeUri, object tenant, bool isImportant);
        bool TryLeaseChannel(out ILeasedChannel leasedChannel, string relativeUri, object tenant, bool isImportant);
        void ResetErrors();
    }
}
