// Replaces the helper of the package System.Net.WebSockets.Client.Managed (not served): connects either client.
using System.Threading;
using System.Threading.Tasks;

namespace System.Net.WebSockets
{
    public static class SystemClientWebSocket
    {
        public static Task ConnectAsync(WebSocket webSocket, Uri uri, CancellationToken cancellationToken) =>
            webSocket is ClientWebSocket client
                ? client.ConnectAsync(uri, cancellationToken)
                : ((Managed.ClientWebSocket)webSocket).ConnectAsync(uri, cancellationToken);
    }
}
