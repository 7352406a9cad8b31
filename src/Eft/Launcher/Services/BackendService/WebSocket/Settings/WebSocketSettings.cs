/*
 * Holds the Json.NET settings and reconnection attempt values used by a WebSocket channel. Default
 * builds a new object on every read, with one reconnection entry of 3000 and serializer settings
 * from CreateDefaultSerializerSettings. Those settings add a type name to every object, written
 * and resolved by WebSocketDefaultSerializationBinder, and use camelCase property names and
 * indented output.
 */
using Eft.Launcher.Services.BackendService.WebSocket.Messages;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Eft.Launcher.Services.BackendService.WebSocket.Settings
{
  public class WebSocketSettings
  {
    public JsonSerializerSettings SerializerSettings
    {
      get => _serializerSettings;
      set => _serializerSettings = value;
    }

    public int[] ReconnectionAttempts
    {
      get => _reconnectionAttempts;
      set => _reconnectionAttempts = value;
    }

    public WebSocketSettings(JsonSerializerSettings serializerSettings, int[] reconnectionAttempts = null)
    {
      SerializerSettings = serializerSettings; 
      // A null argument becomes an empty array here.
      ReconnectionAttempts = reconnectionAttempts ?? new int[0];
    }

    /// <summary>
    /// Each read builds a new binder, which scans all loaded assemblies again.
    /// </summary>
    public static WebSocketSettings Default => new WebSocketSettings(
                                                                     CreateDefaultSerializerSettings(
                                                                                                     new[] { typeof(WsMessage).Namespace },
                                                                                                     nameof(WsMessage)),
                                                                     new[] { 3_000 });

    /// <summary>
    /// TypeNameHandling.Objects writes "$type" on every object; the binder supplies a short name
    /// such as "queueStatus" and no assembly name.
    /// </summary>
    public static JsonSerializerSettings CreateDefaultSerializerSettings(string[] namespaces, string postfix)
    {
      return new JsonSerializerSettings
      {
        TypeNameHandling = TypeNameHandling.Objects
        , TypeNameAssemblyFormatHandling = TypeNameAssemblyFormatHandling.Simple
        , ContractResolver = new DefaultContractResolver
        {
          NamingStrategy = new CamelCaseNamingStrategy()
        }
        , SerializationBinder = new WebSocketDefaultSerializationBinder(namespaces, postfix)
        , Formatting = Formatting.Indented
      };
    }

    private JsonSerializerSettings _serializerSettings;
    private int[] _reconnectionAttempts;
  }
}
