namespace Jalmetra.Steam.Sdk
{
    public interface ISteamSdk
    {
        string GetGameFolder(int appId);
    }
}
