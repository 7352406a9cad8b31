/*
 * Serializes any Exception into a JSON object for the GUI with its short runtime type name, a
 * message, and a code and args when the exception is a CodeException or ApiNetworkException. An
 * inner exception is nested under "innerException" in the same shape, recursively. Reading is not
 * supported.
 */
using System;
using System.Linq;
using Eft.Launcher;
using Eft.Launcher.Network.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PriteRix.Json.Converters
{
    public class GuiExceptionConverter : JsonConverter<Exception>
    {
        /// <summary>
        /// Write-only converter: every attempt to deserialize an Exception through it throws.
        /// </summary>
        public override Exception ReadJson(JsonReader reader, Type objectType, Exception existingValue, bool hasExistingValue, JsonSerializer serializer)
            => throw new NotSupportedException();

        public override void WriteJson(JsonWriter writer, Exception value, JsonSerializer serializer)
        {
            var jObject = new JObject { { "type", value.GetType().Name } };
            switch (value)
            {
                case CodeException codeException:
                    jObject.Add("code", codeException.Code);
                    // JToken.FromObject is called without the serializer here, so Args are written
                    // with Newtonsoft defaults, not the caller's settings.
                    jObject.Add("args", JToken.FromObject(codeException.Args));
                    jObject.Add("message", value.Message);
                    break;
                case ApiNetworkException apiException:
                    jObject.Add("code", apiException.ApiCode);
                    // ApiData is used only when it is non-null and has child tokens; a missing or
                    // empty ApiData falls back to ApiArgs.
                    jObject.Add("args", apiException.ApiData?.HasValues == true ? apiException.ApiData : apiException.ApiArgs);
                    // For example, ApiCode 250000 or 350000 with a non-blank ApiMessage writes
                    // ApiMessage, while 404, or any code with a blank ApiMessage, writes the
                    // exception's own Message.
                    if (apiException.ApiCode is >= 200000 and < 299999 && !string.IsNullOrWhiteSpace(apiException.ApiMessage))
                    {
                        jObject.Add("message", apiException.ApiMessage);
                    }
                    else if (apiException.ApiCode is >= 300000 and < 399999 && !string.IsNullOrWhiteSpace(apiException.ApiMessage))
                    {
                        jObject.Add("message", apiException.ApiMessage);
                    }
                    else
                    {
                        jObject.Add("message", value.Message);
                    }
                    break;
                default:
                    jObject.Add("message", value.Message);
                    break;
            }

            // Adds itself to the caller's serializer, changing its Converters list, before the
            // inner exception is serialized, so that nested exceptions pass back through this
            // converter.
            if (!serializer.Converters.Any(c => c.GetType() == typeof(GuiExceptionConverter)))
            {
                serializer.Converters.Add(this);
            }

            if (value.InnerException != null)
            {
                jObject.Add(
                    "innerException",
                    JToken.FromObject(value.InnerException, serializer)
                );
            }

            jObject.WriteTo(writer);
        }
    }
}
