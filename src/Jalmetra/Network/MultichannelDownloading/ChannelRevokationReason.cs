/*
 * Six shared reasons are predefined. Other reasons are built case by case, with a log level, an
 * optional exception, and a message template with arguments that callers can log in structured
 * form.
 */
using System;
using Microsoft.Extensions.Logging;

namespace Jalmetra.Network.MultichannelDownloading
{
    /// <summary>
    /// Why a lease ended. Severity is the level it is logged at; from
    /// ChannelRevokationReasonSeverity.UriIsRevoked up it fails the download session.
    /// </summary>
    public class ChannelRevokationReason
    {
        /// <summary>
        /// The predefined reasons have no exception and no arguments. Unknown and
        /// SpareNodeActivationThresholdRestored log at Debug, and the other four log at Trace.
        /// </summary>
        public static readonly ChannelRevokationReason Unknown = new ChannelRevokationReason(LogLevel.Debug, "Unknown reason");
        public static readonly ChannelRevokationReason ChannelDestruction = new ChannelRevokationReason(LogLevel.Trace, "The channel is destroyed");
        public static readonly ChannelRevokationReason TheNeedIsExhausted = new ChannelRevokationReason(LogLevel.Trace, "The need is exhausted");
        public static readonly ChannelRevokationReason SpareNodeActivationThresholdRestored = new ChannelRevokationReason(LogLevel.Debug, "The main channels are fast again");
        public static readonly ChannelRevokationReason FileSizeSuccessfullyReceived = new ChannelRevokationReason(LogLevel.Trace, "File size received");
        public static readonly ChannelRevokationReason MetadataSuccessfullyReceived = new ChannelRevokationReason(LogLevel.Trace, "Metadata received");

        public LogLevel Severity { get; }
        public Exception Exception { get; }
        public string MessageTemplate { get; }
        public object[] MessageArgs { get; }

        /// <summary>
        /// Short form for reasons without an exception; the arguments are passed unchanged to the
        /// full constructor.
        /// </summary>
        public ChannelRevokationReason(LogLevel severity, string messageTemplate, params object[] args)
            : this(severity, null, messageTemplate, args)
        {
        }

        public ChannelRevokationReason(LogLevel severity, Exception exception, string messageTemplate, params object[] args)
        {
            Severity = severity;
            Exception = exception;
            MessageTemplate = messageTemplate;
            // A null array passed for the params becomes an empty one, so MessageArgs is never
            // null.
            MessageArgs = args ?? new object[0];
        }

        /// <summary>
        /// Returns the raw template with its placeholders unfilled; the arguments and the exception
        /// are not included.
        /// </summary>
        public override string ToString()
        {
            return MessageTemplate;
        }
    }
}
