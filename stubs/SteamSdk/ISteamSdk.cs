// A stand-in for the Steam client wrapper (Jalmetra.Steam.Sdk): only the member the launcher calls.
namespace Jalmetra.Steam.Sdk
{
    public interface ISteamSdk
    {
        string GetGameFolder(int appId);
    }
}
