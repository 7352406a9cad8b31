/*
 * Reads the queue-completed socket message, which carries only the seconds until the game starts.
 */
using Newtonsoft.Json;

namespace PriteRix.Models.WsMessages
{
    public class QueueWaitingCompletedWsMessage
    {
        [JsonProperty("time_to_start_game_sec")]
        public int TimeToStartGameSec { get; set; }
    }
}
