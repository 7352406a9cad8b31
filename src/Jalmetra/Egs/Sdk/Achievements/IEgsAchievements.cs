/*
 * Achievements part of an IEgsPlatform; it declares no members.
 */
namespace Jalmetra.Egs.Sdk.Achievements
{
    public interface IEgsAchievements
    {
    }
}
