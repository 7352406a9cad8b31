/*
 * The account's numeric id, read from and written to JSON as "id".
 */
using Newtonsoft.Json;

namespace Eft.Launcher.Services.SettingsService
{
    public class Account
    {
        [JsonProperty("id")]
        public long Id { get; set; }
    }
}
