using System.IO;
using System.Text;
using Newtonsoft.Json;

namespace PriteRix.Services.UpdateServices
{
    /// <summary>
    /// The list of installed files a consistency check compares with. It is UTF-8 JSON:
    /// {"Entries":[{"Path":"...","Size":0,"IsCritical":false,"Checksum":0}]}, read from a resource of the game
    /// executable or from the file FileName in the game folder.
    /// </summary>
    public class ConsistencyInfo
    {
        public const string FileName = "ConsistencyInfo";

        public ConsistencyInfoEntry[] Entries { get; set; } = new ConsistencyInfoEntry[0];

        public static ConsistencyInfo FromStream(Stream stream)
        {
            using var reader = new StreamReader(stream, Encoding.UTF8, true, 4096, true);
            using var jsonReader = new JsonTextReader(reader);
            return new JsonSerializer().Deserialize<ConsistencyInfo>(jsonReader)
                   ?? throw new InvalidDataException("The consistency info is empty.");
        }
    }
}
