/*
 * Contract for facts about this computer: a hardware id, system info, and server reachability,
 * with progress reported through an int callback.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Eft.Launcher.Services.InformationCollectionService
{
    public interface IInformationCollectionService
    {
        string GetHwIdV1();

        SystemInfo GetSystemInfo();

        Task<IReadOnlyCollection<ServerAvailabilityInfo>> GetServersAvailabilityInfo(Action<int> onProgress);
    }
}
