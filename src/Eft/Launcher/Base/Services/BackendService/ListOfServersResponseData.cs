/*
 * Holds the server entries of a backend response; its JSON handling goes to a custom converter,
 * and ToString renders only the servers as a JSON array.
 */
using System.Collections.Generic;
using Eft.Launcher.Services.BackendService;
using Newtonsoft.Json;

namespace Eft.Launcher.Base.Services.BackendService
{
    [JsonObject(MemberSerialization.OptIn)]
    [JsonConverter(typeof(ListOfServersJsonConverter))]
    internal class ListOfServersResponseData : IListOfServersResponseData
    {
        [Newtonsoft.Json.JsonConstructor]
        public ListOfServersResponseData()
        {
        }

        /// <summary>
        /// Cannot be reassigned, so entries are added to this list in place.
        /// </summary>
        public ICollection<IServerData> Servers { get; } = new List<IServerData>();

        public override string ToString()
        {
            return JsonConvert.SerializeObject(this.Servers);
        }
    }
}
