namespace Jalmetra.Network.MultichannelDownloading
{
    /// <summary>
    /// No channel can serve the requested path.
    /// </summary>
    public class ChannelProviderNoAvailableChannelsException : ChannelProviderException
    {
        public ChannelProviderNoAvailableChannelsException(string message) : base(message)
        {
        }
    }
}
