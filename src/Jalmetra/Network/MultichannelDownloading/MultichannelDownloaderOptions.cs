namespace Jalmetra.Network.MultichannelDownloading
{
    /// <summary>
    /// One shared instance (see DiExtensions). Every value must stay above zero: a channel limit of
    /// 0 never leases and a chunk size of 0 can't split a file.
    /// </summary>
    public class MultichannelDownloaderOptions
    {
        /// <summary>Leases held at once by one downloader (one per channel at most).</summary>
        public int SimultaneouslyUsedChannelsLimit { get; set; } = 8;

        /// <summary>Seconds of low (or restored) speed before the spare channels are switched on (or off).</summary>
        public int SpareNodeThresholdTimeoutSec { get; set; } = 10;

        /// <summary>Bytes per second under which the main channels count as slow.</summary>
        public int SpareNodeActivationThreshold { get; set; } = 256 * 1024;

        public int ProgressIntervalMs { get; set; } = 500;

        /// <summary>Bytes per chunk; also names the metadata document ("*.v4.metadata.{ChunkSize}").</summary>
        public int ChunkSize { get; set; } = 1024 * 1024;
    }
}
