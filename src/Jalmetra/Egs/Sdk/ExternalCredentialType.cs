/*
 * The credential kinds that IEgsConnect.LoginAsync takes. Some platforms have more than one, as
 * Steam has an app ticket (1) and a session ticket (18).
 */
namespace Jalmetra.Egs.Sdk
{
    public enum ExternalCredentialType
    {
        Epic = 0,
        SteamAppTicket = 1,
        PsnIdToken = 2,
        XblXstsToken = 3,
        DiscordAccessToken = 4,
        GogSessionTicket = 5,
        NintendoIdToken = 6,
        NintendoNsaIdToken = 7,
        UplayAccessToken = 8,
        OpenIdAccessToken = 9,
        DeviceIdAccessToken = 10,
        AppleIdToken = 11,
        GoogleIdToken = 12,
        OculusUserIdNonce = 13,
        ItchioJwt = 14,
        ItchioKey = 15,
        EpicIdToken = 16,
        AmazonAccessToken = 17,
        SteamSessionTicket = 18,
    }
}
