/*
 * Queue status message read from the WebSocket; TimeToStartGameSec defaults to 300 seconds when
 * "loginTime" is missing.
 */
using System;
using Newtonsoft.Json;

namespace Eft.Launcher.Services.BackendService.WebSocket.Messages
{
  public class QueueStatusWsMessage : WsMessage
  {
    public QueueStatus Status { get; set; }
    public int Position { get; set; }
    public int Estimate { get; set; }
    [JsonProperty("loginTime")]
    public int TimeToStartGameSec { get; set; } = (int)TimeSpan.FromMinutes(5).TotalSeconds;
  }
}
