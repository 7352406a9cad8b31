using Newtonsoft.Json;

namespace PriteRix.WebSockets
{
    /// <summary>
    /// Built once by WebSocketSettingsBuilder; shared by every channel the factory creates.
    /// </summary>
    public class WebSocketSettings
    {
        public JsonSerializer Serializer { get; }

        /// <summary>
        /// Delays in milliseconds before each consecutive reconnection attempt.
        /// </summary>
        public int[] ReconnectionAttempts { get; }

        public WebSocketSettings(JsonSerializerSettings serializerSettings, int[] reconnectionAttempts)
        {
            Serializer = JsonSerializer.Create(serializerSettings);
            ReconnectionAttempts = reconnectionAttempts;
        }
    }
}
