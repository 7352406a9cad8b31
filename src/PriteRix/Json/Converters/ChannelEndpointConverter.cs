/*
 * Json.NET converter that stores a ChannelEndpoint as one string. Reading accepts only a string
 * token, parsed as an absolute URI, and writing emits ToString. A JSON null, number or object
 * throws NotSupportedException.
 */
using System;
using Jalmetra.Network.MultichannelDownloading;
using Newtonsoft.Json;

namespace PriteRix.Json.Converters
{
  public class ChannelEndpointConverter : JsonConverter<ChannelEndpoint>
  {
    public override ChannelEndpoint ReadJson(JsonReader reader, Type objectType, ChannelEndpoint existingValue, bool hasExistingValue, JsonSerializer serializer)
    {
      switch (reader.TokenType)
      {
        case JsonToken.String:
          // A relative or malformed string fails in the Uri constructor.
          return ChannelEndpoint.Parse((string)reader.Value);
        default:
          throw new NotSupportedException($"Can't deserialize {nameof(ChannelEndpoint)} from {reader.TokenType}, {JsonToken.String} is expected");
      }
    }

    public override void WriteJson(JsonWriter writer, ChannelEndpoint value, JsonSerializer serializer) => writer.WriteValue(value.ToString());
  }
}
