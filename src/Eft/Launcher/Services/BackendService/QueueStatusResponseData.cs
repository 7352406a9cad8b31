/*
 * JSON form of a queue status response; only members marked JsonProperty are read, and Json.NET
 * builds it through the private constructor.
 */
using System;
using Eft.Launcher.Services.BackendService.WebSocket.Messages;
using Newtonsoft.Json;

namespace Eft.Launcher.Services.BackendService
{
  [JsonObject(MemberSerialization.OptIn)]
  public class QueueStatusResponseData
  {
    [JsonConstructor]
    private QueueStatusResponseData()
    {
    }

    [JsonProperty("status")]
    public QueueStatus Status { get; set; }

    /// <summary>
    /// Stays -1 when the JSON has no "position".
    /// </summary>
    [JsonProperty("position")]
    public int Position { get; set; } = -1;

    [JsonProperty("estimateTime")]
    public int EstimatedTimeSec { get; set; } = -1;

    /// <summary>
    /// Defaults to 300 seconds (5 minutes) when "loginTime" is missing.
    /// </summary>
    [JsonProperty("loginTime")]
    public int TimeToStartGameSec { get; set; } = (int)TimeSpan.FromMinutes(5).TotalSeconds;

    [JsonProperty("refreshTime")]
    public int RefreshTimeSec { get; set; } = 60;
  }
}
