/*
 * A channel failure for a lease that has ended; it carries only a message.
 */
namespace Jalmetra.Network.MultichannelDownloading
{
    public class ChannelLeaseRevokedException : ChannelException
    {
        public ChannelLeaseRevokedException(IChannel channel, string message) : base(channel, message, null)
        {
        }
    }
}
