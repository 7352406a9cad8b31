/*
 * Contract for the launcher backend: the launcher's own package and distribution, a game's full
 * package or its updates per branch, the launcher configuration, analytics and the user profile.
 * It raises an event when its busy state changes.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using PriteRix.Services.BackendService;

namespace Eft.Launcher.Services.BackendService
{
    public interface ILauncherBackendService
    {
        event BusyStateChangedEventHandler OnBusyStateChanged;

        Task<LauncherPackageInfo> GetLauncherPackage();

        Task<GamePackageInfo> GetGamePackage(string gameName, string branchName, JalmetraVersion version = default(JalmetraVersion));

        /// <summary>
        /// Returns the branch's updates as a read-only collection of steps, each from one version
        /// to the next.
        /// </summary>
        Task<IReadOnlyCollection<GameUpdateInfo>> GetGameUpdates(string gameName, string branchName);

        Task<LauncherDistribResponseData> GetLauncherDistrib(CancellationToken cancellationToken);

        Task<LauncherConfiguration> GetLauncherConfiguration();

        Task SendAnalytics(JContainer json);

        Task<UserProfile> GetUserProfile();
    }
}
