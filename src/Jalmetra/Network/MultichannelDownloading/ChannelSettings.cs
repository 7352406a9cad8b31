using System;

namespace Jalmetra.Network.MultichannelDownloading
{
    /// <summary>
    /// One mirror as the settings and the backend list it.
    /// </summary>
    public class ChannelSettings
    {
        public Uri Endpoint { get; set; }
        public bool IsSpare { get; set; }
    }
}
