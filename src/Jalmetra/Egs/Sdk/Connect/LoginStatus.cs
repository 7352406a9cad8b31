/*
 * A local user's login state as GetLoginStatusAsync reports it.
 */
namespace Jalmetra.Egs.Sdk.Connect
{
    public enum LoginStatus
    {
        NotLoggedIn = 0,
        UsingLocalProfile = 1,
        LoggedIn = 2,
    }
}
