/*
 * Reads the queue-status socket message, in which the wire names "count" and "avg_time" map to
 * differently named properties.
 */
using Newtonsoft.Json;

namespace PriteRix.Models.WsMessages
{
    public class QueueWaitingStatusChangedWsMessage
    {
        [JsonProperty("count")]
        public int PassedUsersCount { get; set; }

        [JsonProperty("avg_time")]
        public double AverageWaitingTimeByUserSec { get; set; }
    }
}
