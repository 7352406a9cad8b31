/*
 * Serializable result of checking one server. The two enum members are written as their names
 * rather than numbers by StringEnumConverter.
 */
using System.Collections.Generic;
using System.Net.NetworkInformation;
using Eft.Launcher.Services.BackendService;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Eft.Launcher.Services.InformationCollectionService
{
    /// <summary>
    /// How one server answered: its ping and the route to it.
    /// </summary>
    [JsonObject]
    public class ServerAvailabilityInfo
    {
        public string HostNameOrIpAddress { get; set; }

        public int Port { get; set; }

        [JsonConverter(typeof(StringEnumConverter))]
        public ServerType ServerType { get; set; }

        /// <summary>
        /// IPStatus is the result type of System.Net.NetworkInformation's Ping, so a ping that
        /// failed is written as a name such as "TimedOut".
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public IPStatus PingStatus { get; set; }

        public long PingTime { get; set; }

        public IReadOnlyCollection<TracertEntry> Tracert { get; set; }
    }
}
