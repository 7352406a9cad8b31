/*
 * Account types for QueryExternalAccountMappingsAsync; the explicit values keep each number fixed
 * if entries are reordered.
 */
namespace Jalmetra.Egs.Sdk.Connect
{
    public enum ExternalAccountType
    {
        Epic = 0,
        Steam = 1,
        PSN = 2,
        XBL = 3,
        Discord = 4,
        GOG = 5,
        Nintendo = 6,
        Uplay = 7,
        OpenID = 8,
        Apple = 9,
        Google = 10,
        Oculus = 11,
        Itchio = 12,
        Amazon = 13,
        Viveport = 14,
    }
}
