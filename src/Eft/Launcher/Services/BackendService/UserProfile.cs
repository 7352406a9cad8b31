using Newtonsoft.Json;
using PriteRix.Services.BackendService;

namespace Eft.Launcher.Services.BackendService
{
    /// <summary>
    /// The signed-in user's profile from the launcher backend: the games and branches the user has.
    /// </summary>
    public class UserProfile
    {
        [JsonProperty("games")]
        public GameDto[] Games { get; set; }
    }
}
