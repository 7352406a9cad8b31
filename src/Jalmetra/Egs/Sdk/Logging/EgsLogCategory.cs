/*
 * Log categories for EgsSdkOptions.Logging, numbered from zero. AllCategories is set to
 * 0x7fffffff, the largest positive 32-bit value, far from the numbered categories.
 */
namespace Jalmetra.Egs.Sdk.Logging
{
    public enum EgsLogCategory
    {
        Core = 0,
        Auth = 1,
        Friends = 2,
        Presence = 3,
        UserInfo = 4,
        HttpSerialization = 5,
        Ecom = 6,
        P2P = 7,
        Sessions = 8,
        RateLimiter = 9,
        PlayerDataStorage = 10,
        Analytics = 11,
        Messaging = 12,
        Connect = 13,
        Overlay = 14,
        Achievements = 15,
        Stats = 16,
        AllCategories = 0x7fffffff,
    }
}
