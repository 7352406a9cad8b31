using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Net.NetworkInformation;

namespace Eft.Launcher.Services.InformationCollectionService
{
    /// <summary>
    /// Reply status is serialized by its enum name rather than its number.
    /// </summary>
    [JsonObject]
    public class TracertEntry
    {
        /// <summary>
        /// Hop Number
        /// </summary>
        public int HopID { get; set; }

        /// <summary>
        /// IP Address
        /// </summary>
        public string Address { get; set; }

        /// <summary>
        /// Hostname as reported by Reverse DNS
        /// </summary>
        public string Hostname { get; set; }

        /// <summary>
        /// Replytime as reported by Ping
        /// </summary>
        public long ReplyTime { get; set; }

        /// <summary>
        /// Reply status as reported by Ping
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public IPStatus ReplyStatus { get; set; }

        public override string ToString()
        {
            // Hop number is right-aligned to width 3. The hostname is shown with the address in
            // brackets, or the bare address if there is no hostname. Timed-out hops show text
            // instead of a time.
            return $"{HopID,3}: " +
                        $"{(string.IsNullOrEmpty(Hostname) ? Address : Hostname + " [" + Address + "]")} " +
                        $"{(ReplyStatus == IPStatus.TimedOut ? "Request Timed Out" : ReplyTime + "ms")}";
        }
    }
}
