/*
 * Bit flags for the scopes a login asks for; values combine with |, for example BasicProfile |
 * Email is 0x11.
 */
using System;

namespace Jalmetra.Egs.Sdk.Auth
{
    [Flags]
    public enum AuthScopeFlags
    {
        NoFlags = 0,
        BasicProfile = 0x1,
        FriendsList = 0x2,
        Presence = 0x4,
        FriendsManagement = 0x8,
        Email = 0x10,
        Country = 0x20,
    }
}
