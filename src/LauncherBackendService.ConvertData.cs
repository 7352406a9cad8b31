/*
 * Converts a JSON token to T with the service's own serializer.
 */
using Eft.Launcher.Network.Http;
using Newtonsoft.Json.Linq;

internal partial class LauncherBackendService
{
    private T ConvertData<T>(JToken data)
    {
        return ApiResponse.ConvertData<T>(data, _serializer);
    }
}
