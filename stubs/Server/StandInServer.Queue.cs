// A stand-in for the game backend's queue WebSocket (the channel behind "ws_url"): each connection waits behind
// QueueAhead players, gets a typed JSON frame ("action" names the message type) each time one of them passes,
// then one when its turn has come. Tests drop or close the connections, or push their own frames, through the
// members below.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace StandIn;

public partial class StandInServer
{
    public const string QueuePath = "/queue/ws";

    private readonly List<WebSocket> _queueSockets = new List<WebSocket>();
    private int _queueConnections;

    public Uri QueueUri => WebSocketUri(QueuePath);

    /// <summary>Players ahead of each new connection.</summary>
    public int QueueAhead { get; set; } = 3;

    /// <summary>The time one player ahead takes to pass.</summary>
    public TimeSpan QueueStep { get; set; } = TimeSpan.FromMilliseconds(200);

    public int TimeToStartGameSec { get; set; } = 30;

    /// <summary>Queue connections accepted so far.</summary>
    public int QueueConnections => Volatile.Read(ref _queueConnections);

    partial void RegisterQueue()
    {
        MapWebSocket(QueuePath, ServeQueue);
        // The game backend names the channel a queued game session waits on.
        Map("POST", "/queueManager/getWsQueueChannelUrl", ctx => WriteBackendAsync(ctx, new JObject { ["ws_url"] = QueueUri.ToString() }));
    }

    private async Task ServeQueue(WebSocket ws)
    {
        Interlocked.Increment(ref _queueConnections);
        lock (_queueSockets) _queueSockets.Add(ws);
        try
        {
            var step = QueueStep;
            for (var passed = 1; passed <= QueueAhead; passed++)
            {
                await Task.Delay(step);
                await SendFrameAsync(ws, new JObject { ["action"] = "queueWaitingStatusChanged", ["count"] = passed, ["avg_time"] = step.TotalSeconds });
            }
            await SendFrameAsync(ws, new JObject { ["action"] = "queueWaitingCompleted", ["time_to_start_game_sec"] = TimeToStartGameSec });
            // The connection stays until the client or a test ends it.
            var buffer = new byte[4096];
            while ((await ws.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None)).MessageType != WebSocketMessageType.Close) { }
        }
        catch (Exception)
        {
            // The connection was dropped.
        }
        finally
        {
            lock (_queueSockets) _queueSockets.Remove(ws);
        }
    }

    private static Task SendFrameAsync(WebSocket ws, JObject frame) =>
        ws.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(frame.ToString(Formatting.None))), WebSocketMessageType.Text, true, CancellationToken.None);

    private WebSocket[] QueueSockets()
    {
        lock (_queueSockets) return _queueSockets.ToArray();
    }

    /// <summary>Sends a frame to every open queue connection.</summary>
    public Task SendQueueFrameAsync(JObject frame) => Task.WhenAll(QueueSockets().Select(ws => SendFrameAsync(ws, frame)));

    /// <summary>Drops every queue connection without a close frame.</summary>
    public void DropQueueConnections()
    {
        foreach (var ws in QueueSockets()) ws.Abort();
    }

    /// <summary>Ends every queue connection with a close frame.</summary>
    public Task CloseQueueConnectionsAsync() =>
        Task.WhenAll(QueueSockets().Select(ws => ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "queue closed", CancellationToken.None)));
}
