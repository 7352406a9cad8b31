using Newtonsoft.Json;

namespace Eft.Launcher.Services.InformationCollectionService
{
    /// <summary>
    /// The computer the launcher runs on. Checksum is made from the other values, so it changes when one of them does.
    /// </summary>
    [JsonObject]
    public class SystemInfo
    {
        public string OperatingSystem { get; set; }

        public bool Is64BitOperatingSystem { get; set; }

        public int ProcessorCount { get; set; }

        public string RuntimeVersion { get; set; }

        public long TotalMemory { get; set; }

        public string Checksum { get; set; }
    }
}
