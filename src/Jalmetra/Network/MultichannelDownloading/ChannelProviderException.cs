/*
 * Failure of the channel provider itself, built from a message with no inner exception.
 */
namespace Jalmetra.Network.MultichannelDownloading
{
    public class ChannelProviderException : MultichannelDownloaderException
    {
        public ChannelProviderException(string message) : base(message)
        {
        }
    }
}
