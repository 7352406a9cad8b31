// Replaces the managed client of the package System.Net.WebSockets.Client.Managed (not served): it delegates to the
// framework's ClientWebSocket.
using System.Threading;
using System.Threading.Tasks;

namespace System.Net.WebSockets.Managed
{
    /// <summary>
    /// Every member forwards to a single framework ClientWebSocket, so state, close status and
    /// results are that client's own.
    /// </summary>
    public sealed class ClientWebSocket : WebSocket
    {
        /// <summary>
        /// Created with the wrapper and disposed through it. The framework client connects only
        /// once, so each wrapper can too.
        /// </summary>
        private readonly System.Net.WebSockets.ClientWebSocket _inner = new System.Net.WebSockets.ClientWebSocket();

        /// <summary>
        /// Not an override, because WebSocket declares no ConnectAsync. SystemClientWebSocket casts
        /// to this type to reach it.
        /// </summary>
        public Task ConnectAsync(Uri uri, CancellationToken cancellationToken) => _inner.ConnectAsync(uri, cancellationToken);

        public override WebSocketCloseStatus? CloseStatus => _inner.CloseStatus;
        public override string CloseStatusDescription => _inner.CloseStatusDescription;
        public override WebSocketState State => _inner.State;
        public override string SubProtocol => _inner.SubProtocol;
        public override void Abort() => _inner.Abort();
        public override void Dispose() => _inner.Dispose();

        public override Task CloseAsync(WebSocketCloseStatus closeStatus, string statusDescription, CancellationToken cancellationToken) =>
            _inner.CloseAsync(closeStatus, statusDescription, cancellationToken);

        public override Task CloseOutputAsync(WebSocketCloseStatus closeStatus, string statusDescription, CancellationToken cancellationToken) =>
            _inner.CloseOutputAsync(closeStatus, statusDescription, cancellationToken);

        public override Task<WebSocketReceiveResult> ReceiveAsync(ArraySegment<byte> buffer, CancellationToken cancellationToken) =>
            _inner.ReceiveAsync(buffer, cancellationToken);

        /// <summary>
        /// Sends and receives pass straight through, so the framework's limit of one send and one
        /// receive in flight at a time applies here too.
        /// </summary>
        public override Task SendAsync(ArraySegment<byte> buffer, WebSocketMessageType messageType, bool endOfMessage, CancellationToken cancellationToken) =>
            _inner.SendAsync(buffer, messageType, endOfMessage, cancellationToken);
    }
}
