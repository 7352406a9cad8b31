/*
 * The credential kinds that IEgsAuth.LoginAsync accepts, numbered from zero.
 */
namespace Jalmetra.Egs.Sdk.Auth
{
    public enum LoginCredentialType
    {
        Password = 0,
        ExchangeCode = 1,
        PersistentAuth = 2,
        DeviceCode = 3,
        Developer = 4,
        RefreshToken = 5,
        AccountPortal = 6,
        ExternalAuth = 7,
    }
}
