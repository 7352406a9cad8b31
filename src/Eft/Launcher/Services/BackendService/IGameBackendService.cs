using System;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Eft.Launcher.Services.BackendService
{
    public interface IGameBackendService : IDisposable
    {
        Task<DatacenterDto[]> GetDatacentersAsync(bool useCache);

        Task SetMatchingConfiguration(string matchingConfiguration);

        Task<JToken> ActivateCode(string activationCode);
    }
}
