/*
 * Converts JalmetraVersion to and from a JSON string and writes a JSON null for the default value.
 * This is the version converter that AddJsonSettings registers.
 */
using System;
using Eft.Launcher;
using Newtonsoft.Json;

namespace PriteRix.Json.Converters
{
    public class JalmetraVersionConverter : JsonConverter<JalmetraVersion>
    {
        public override JalmetraVersion ReadJson(JsonReader reader, Type objectType, JalmetraVersion existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            switch (reader.TokenType)
            {
                case JsonToken.String:
                    // Malformed text is read as default rather than raising an error.
                    return JalmetraVersion.TryParse((string)reader.Value, out var result) ? result : default(JalmetraVersion);
                default:
                    // A JSON null token is not handled here, so it throws like every other
                    // non-string token.
                    throw new NotSupportedException(
                        $"{nameof(JalmetraVersionConverter)} does not support read from {reader.TokenType}. Reading is supported only from {JsonToken.String}"
                    );
            }
        }

        public override void WriteJson(JsonWriter writer, JalmetraVersion value, JsonSerializer serializer)
        {
            // The (string) cast makes WriteValue emit a JSON null for the default value.
            writer.WriteValue(value == default(JalmetraVersion) ? (string)null : value.ToString());
        }
    }
}
