/*
 * Reads and writes IPAddress as a JSON string, reading a JSON null as a null address and rejecting
 * every other token type.
 */
using System;
using System.Net;
using Newtonsoft.Json;

namespace PriteRix.Json.Converters
{
    public class IpAddressConverter :
        JsonConverter<IPAddress>
    {
        public override IPAddress ReadJson(JsonReader reader, Type objectType, IPAddress existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            switch (reader.TokenType)
            {
                case JsonToken.Null: return null;
                // IPAddress.Parse throws a FormatException when the text is not an address, so bad
                // input fails instead of becoming null.
                case JsonToken.String: return IPAddress.Parse(
                    (string)serializer.Deserialize(reader, typeof(string))
                );
                default:
                    throw new NotSupportedException();
            }
        }

        public override void WriteJson(JsonWriter writer, IPAddress value, JsonSerializer serializer)
        {
            writer.WriteValue(value.ToString());
        }
    }
}
