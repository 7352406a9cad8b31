/*
 * A channel failure for a file that a channel can't find, keeping the file name and naming the
 * channel in its message.
 */
using System;

namespace Jalmetra.Network.MultichannelDownloading
{
    public class ChannelFileNotFoundException : ChannelException
    {
        public string File { get; }

        public ChannelFileNotFoundException(IChannel channel, string file, Exception innerException) : base(channel, $"\"{file}\" not found on channel {channel}", innerException)
        {
            File = file;
        }
    }
}
