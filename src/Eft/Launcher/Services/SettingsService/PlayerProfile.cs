/*
 * Player profile read from JSON; Json.NET sets the private ProfileLevel setter because the
 * property carries JsonProperty.
 */
using Newtonsoft.Json;

namespace Eft.Launcher.Services.SettingsService
{
  public class PlayerProfile
  {
    [JsonProperty(PropertyName = "profileLevel")]
    public string ProfileLevel { get; private set; }

    [JsonProperty(PropertyName = "totalInGame")]
    public int TotalTimeInGameSec { get; set; }
  }
}
