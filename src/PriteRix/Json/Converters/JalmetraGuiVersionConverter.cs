/*
 * Converts JalmetraVersion to and from a JSON string, writing an empty string in place of the
 * default value so the GUI receives text rather than a JSON null. Reading accepts only string
 * tokens.
 */
using System;
using Eft.Launcher;
using Newtonsoft.Json;

namespace PriteRix.Json.Converters
{
    public class JalmetraGuiVersionConverter : JsonConverter<JalmetraVersion>
    {
        public override JalmetraVersion ReadJson(JsonReader reader, Type objectType, JalmetraVersion existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            switch (reader.TokenType)
            {
                case JsonToken.String:
                    // Unparsable text does not throw; it becomes default, so a malformed version
                    // cannot be told apart from an unset one.
                    return JalmetraVersion.TryParse((string)reader.Value, out var result) ? result : default;
                default:
                    // Every other token, JSON null included, throws.
                    throw new NotSupportedException(
                        $"{nameof(JalmetraGuiVersionConverter)} does not support read from {reader.TokenType}. Reading is supported only from {JsonToken.String}"
                    );
            }
        }

        public override void WriteJson(JsonWriter writer, JalmetraVersion value, JsonSerializer serializer)
        {
            // The default value becomes "", and any other value becomes its ToString text.
            writer.WriteValue(value == default(JalmetraVersion) ? string.Empty : value.ToString());
        }
    }
}
