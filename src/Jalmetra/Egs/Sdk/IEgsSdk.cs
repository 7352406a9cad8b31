/*
 * The SDK as an enumerable set of platforms, indexed by product name, with initialize and stop
 * calls.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Jalmetra.Egs.Sdk.Platform;

namespace Jalmetra.Egs.Sdk
{
    public interface IEgsSdk : IEnumerable<IEgsPlatform>
    {
        IEgsPlatform this[string productName] { get; }

        Task InitializeAsync();

        void Stop();
    }
}
