/*
 * Chained With calls collect the message namespaces, the type-name postfix and the reconnection
 * delays. Build turns them into the channels' settings, including a Json.NET configuration that
 * reads and writes "$type" through the postfix-aware binder.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace PriteRix.WebSockets
{
    public class WebSocketSettingsBuilder
    {
        private string[] _messageNamespaces = new string[0];
        private string _postfix = "Message";
        /// <summary>
        /// Each entry is a delay in milliseconds before one reconnection try; the empty default
        /// means no retries.
        /// </summary>
        private int[] _reconnectionAttempts = new int[0];

        public WebSocketSettingsBuilder WithNamespaces(params string[] namespaces)
        {
            // A null argument resets to no namespaces, which leaves the binder with no known
            // message types.
            _messageNamespaces = namespaces ?? new string[0];
            return this;
        }
        
        public WebSocketSettingsBuilder WithPostfix(string postfix)
        {
            _postfix = postfix;
            return this;
        }
        
        public WebSocketSettingsBuilder WithReconnectionAttempts(int[] reconnectionAttempts)
        {
            _reconnectionAttempts = reconnectionAttempts ?? new int[0];
            return this;
        }
        
        internal WebSocketSettings Build()
        {
            // TypeNameHandling.Objects reads and writes "$type" for objects, which is how
            // HandleMessage resolves the message class; camelCase applies to property names.
            var serializationSettings = new JsonSerializerSettings
            {
                TypeNameHandling = TypeNameHandling.Objects,
                TypeNameAssemblyFormatHandling = TypeNameAssemblyFormatHandling.Simple,
                ContractResolver = new DefaultContractResolver
                {
                    NamingStrategy = new CamelCaseNamingStrategy()
                },
                SerializationBinder = new WebSocketDefaultSerializationBinder(_messageNamespaces, _postfix),
                Formatting = Formatting.Indented,
            };
            
            return new WebSocketSettings(serializationSettings, _reconnectionAttempts);
        }
    }
}
