/*
 * Contract for one game backend: server and datacenter lists, matching settings, a game session
 * for a version and branch, the queue, and code activation. It is IDisposable, so whoever obtains
 * an instance should dispose of it.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Eft.Launcher.Services.BackendService
{
    public interface IGameBackendService : IDisposable
    {
        event BusyStateChangedEventHandler OnBusyStateChanged;

        Task<IListOfServersResponseData> GetListOfServers();

        Task<DatacenterDto[]> GetDatacentersAsync(bool useCache);

        Task SetMatchingConfiguration(string matchingConfiguration);

        Task<GameSessionInfo> GetGameSessionAsync(JalmetraVersion gameVersion, string branchName, CancellationToken cancellationToken);

        Task CancelQueueWaiting();

        Task<Uri> GetWsQueueChannel();

        Task<JToken> ActivateCode(string activationCode);
    }
}
