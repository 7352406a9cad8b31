using Microsoft.Extensions.Logging;

namespace Jalmetra.Network.MultichannelDownloading
{
    /// <summary>
    /// Levels of ChannelRevokationReason.Severity with a meaning for the download session.
    /// Warnings (transport, checksum) only drop the channel; from UriIsRevoked up the session fails.
    /// </summary>
    public static class ChannelRevokationReasonSeverity
    {
        public const LogLevel UriIsRevoked = LogLevel.Error;
    }
}
