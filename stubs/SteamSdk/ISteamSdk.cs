// A stand-in for the Steam client wrapper (Jalmetra.Steam.Sdk): only the members the launcher calls.
namespace Jalmetra.Steam.Sdk
{
    public interface ISteamSdk
    {
        string GetGameFolder(int appId);

        /// <summary>
        /// A ticket the auth center checks for the signed-in user; null when no user is signed in to the client.
        /// </summary>
        string GetAuthSessionTicket();
    }
}
