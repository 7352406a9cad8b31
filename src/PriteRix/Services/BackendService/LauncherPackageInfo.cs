/*
 * Describes a launcher package: its Version, a Hash, the DownloadUri kept as a plain string, and
 * the ChannelSettings used for downloading.
 */
using System;

using Jalmetra.Network.MultichannelDownloading;

namespace PriteRix.Services.BackendService
{
    public class LauncherPackageInfo
    {
        public Version Version { get; set; }

        public string Hash { get; set; }

        public string DownloadUri { get; set; }

        public ChannelSettings[] ChannelSettings { get; set; }
    }
}
