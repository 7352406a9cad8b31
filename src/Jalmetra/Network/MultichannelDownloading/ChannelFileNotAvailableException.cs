/*
 * Channel exception for a file the channel cannot provide. Its message quotes the file name and
 * names the channel through the channel's string form.
 */
using System;

namespace Jalmetra.Network.MultichannelDownloading
{
  public class ChannelFileNotAvailableException : ChannelException
  {
    public string File { get; }

    public ChannelFileNotAvailableException(IChannel channel, string file) : this(channel, file, null)
    {
    }

    public ChannelFileNotAvailableException(IChannel channel, string file, Exception innerException) : base(channel, $"\"{file}\" not available on channel {channel}", innerException) => File = file;
  }
}
