using System.Threading.Tasks;
using Jalmetra.Egs.Sdk.Achievements;

/// <summary>
/// Holds the achievements interface of a platform; nothing in the launcher queries achievements.
/// </summary>
internal unsafe class AchievementsClient : IEgsAchievements
{
    private readonly void*       _handle;
    private readonly TaskFactory _taskFactory;

    public AchievementsClient(void* handle, TaskFactory taskFactory)
    {
        _handle      = handle;
        _taskFactory = taskFactory;
    }
}
