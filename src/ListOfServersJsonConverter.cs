/*
 * Turns a JSON array of objects with "ip" and "port" fields into a ListOfServersResponseData,
 * tagging every entry as a game server; it is read-only.
 */
using System;
using Eft.Launcher.Base.Services.BackendService;
using Eft.Launcher.Services.BackendService;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

internal class ListOfServersJsonConverter : JsonConverter
{
    public override Boolean CanConvert(Type objectType)
    {
        return objectType == typeof(ListOfServersResponseData);
    }

    public override void WriteJson(JsonWriter writer, Object value, JsonSerializer serializer)
    {
        // Serializing this type while the converter is registered throws.
        throw new NotSupportedException();
    }

    public override Object ReadJson(JsonReader reader, Type objectType, Object existingValue, JsonSerializer serializer)
    {
        ListOfServersResponseData listOfServersResponseData = new ListOfServersResponseData();
        // A null reader or any token other than an array start yields an empty server list rather
        // than an error.
        if (reader?.TokenType == JsonToken.StartArray)
        {
            foreach (JToken serverInfo in JArray.Load(reader))
            {
                String serverIp = serverInfo["ip"].Value<String>();
                Int32 serverPort = serverInfo["port"].Value<Int32>();

                listOfServersResponseData.Servers.Add(new ServerData(serverIp, serverPort, ServerType.GameServer));
            }
        }

        return listOfServersResponseData;
    }
}
