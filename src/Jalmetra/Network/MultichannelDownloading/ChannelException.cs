using System;

namespace Jalmetra.Network.MultichannelDownloading
{
    /// <summary>
    /// A failure of one channel; the work moves to another channel. The transport exception stays
    /// the innermost InnerException.
    /// </summary>
    public class ChannelException : MultichannelDownloaderException
    {
        public IChannel Channel { get; }

        public ChannelException(IChannel channel, string message, Exception innerException) : base(message, innerException)
        {
            Channel = channel;
        }
    }
}
