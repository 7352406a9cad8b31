// A stand-in for the launcher's servers (launcher backend, per-branch game backend, site, auth, download mirrors,
// queue WebSocket): one plain HTTP server on 127.0.0.1 only.
// Each area adds its endpoints in its own file StandInServer.<Area>.cs by implementing its Register<Area>() hook
// and calling Map / MapWebSocket there. GET/HEAD requests no route takes are served as files from FilesDirectory.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace StandIn;

public partial class StandInServer : IDisposable
{
    private readonly HttpListener _listener = new HttpListener();
    private readonly Dictionary<string, Func<HttpListenerContext, Task>> _routes = new Dictionary<string, Func<HttpListenerContext, Task>>();
    private readonly Dictionary<string, Func<WebSocket, Task>> _webSockets = new Dictionary<string, Func<WebSocket, Task>>();

    /// <summary>http://127.0.0.1:PORT/ (with the trailing slash).</summary>
    public Uri BaseUri { get; }

    /// <summary>The folder downloads are served from.</summary>
    public string FilesDirectory { get; }

    /// <summary>Raised for every request before it is dispatched (tests use it to see what reached the server).</summary>
    public event Action<HttpListenerRequest> RequestReceived;

    public StandInServer(int port = 0, string filesDirectory = null)
    {
        FilesDirectory = Path.GetFullPath(filesDirectory ?? Directory.GetCurrentDirectory());
        BaseUri = new Uri($"http://127.0.0.1:{(port == 0 ? FreePort() : port)}/");
        _listener.Prefixes.Add(BaseUri.ToString());
        RegisterLauncherBackend();
        RegisterGameBackend();
        RegisterSite();
        RegisterAuth();
        RegisterDownloads();
        RegisterQueue();
    }

    partial void RegisterLauncherBackend();
    partial void RegisterGameBackend();
    partial void RegisterSite();
    partial void RegisterAuth();
    partial void RegisterDownloads();
    partial void RegisterQueue();

    /// <summary>The http(s) URI turned into ws://127.0.0.1:PORT/path.</summary>
    public Uri WebSocketUri(string path) => new UriBuilder(new Uri(BaseUri, path)) { Scheme = "ws" }.Uri;

    /// <summary>A route: exact path, or a prefix when the path ends with '*'. The response is closed after the handler.</summary>
    public void Map(string method, string path, Func<HttpListenerContext, Task> handler)
    {
        lock (_routes) _routes[method.ToUpperInvariant() + " " + path] = handler;
    }

    /// <summary>A WebSocket route: the handler gets the accepted socket; the connection ends when the handler returns.</summary>
    public void MapWebSocket(string path, Func<WebSocket, Task> handler)
    {
        lock (_webSockets) _webSockets[path] = handler;
    }

    public void Start()
    {
        _listener.Start();
        Task.Run(AcceptLoop);
    }

    public void Stop()
    {
        if (_listener.IsListening) _listener.Stop();
    }

    public void Dispose()
    {
        Stop();
        _listener.Close();
    }

    public static async Task<string> ReadTextAsync(HttpListenerContext ctx)
    {
        using var reader = new StreamReader(ctx.Request.InputStream, ctx.Request.ContentEncoding ?? Encoding.UTF8);
        return await reader.ReadToEndAsync();
    }

    public static async Task<JToken> ReadJsonAsync(HttpListenerContext ctx)
    {
        var text = await ReadTextAsync(ctx);
        return text.Length == 0 ? null : JToken.Parse(text);
    }

    public static Task WriteJsonAsync(HttpListenerContext ctx, object value, int status = 200) =>
        WriteTextAsync(ctx, value is JToken token ? token.ToString(Formatting.None) : JsonConvert.SerializeObject(value), "application/json", status);

    public static Task WriteTextAsync(HttpListenerContext ctx, string text, string contentType = "text/plain", int status = 200) =>
        WriteBytesAsync(ctx, Encoding.UTF8.GetBytes(text), contentType + "; charset=utf-8", status);

    public static async Task WriteBytesAsync(HttpListenerContext ctx, byte[] bytes, string contentType = "application/octet-stream", int status = 200)
    {
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = contentType;
        ctx.Response.ContentLength64 = bytes.Length;
        if (ctx.Request.HttpMethod != "HEAD") await ctx.Response.OutputStream.WriteAsync(bytes, 0, bytes.Length);
    }

    private async Task AcceptLoop()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); }
            catch (Exception) when (!_listener.IsListening) { return; }
            catch (HttpListenerException) { continue; }
            _ = Task.Run(() => Handle(ctx));
        }
    }

    private async Task Handle(HttpListenerContext ctx)
    {
        var path = ctx.Request.Url.AbsolutePath;
        try
        {
            RequestReceived?.Invoke(ctx.Request);
            Func<WebSocket, Task> wsHandler;
            lock (_webSockets) _webSockets.TryGetValue(path, out wsHandler);
            if (wsHandler != null && "websocket".Equals(ctx.Request.Headers["Upgrade"], StringComparison.OrdinalIgnoreCase))
            {
                await ServeWebSocket(ctx, wsHandler);
                return;
            }
            var handler = FindRoute(ctx.Request.HttpMethod, path);
            if (handler != null) await handler(ctx);
            else if (ctx.Request.HttpMethod == "GET" || ctx.Request.HttpMethod == "HEAD") await ServeFile(ctx, path);
            else await WriteTextAsync(ctx, "no route " + path, status: 404);
        }
        catch (Exception e)
        {
            try { await WriteTextAsync(ctx, e.ToString(), status: 500); } catch { }
        }
        try { ctx.Response.Close(); } catch { }
    }

    private Func<HttpListenerContext, Task> FindRoute(string method, string path)
    {
        lock (_routes)
        {
            if (_routes.TryGetValue(method + " " + path, out var handler)) return handler;
            return _routes.Where(r => r.Key.EndsWith("*") && (method + " " + path).StartsWith(r.Key.TrimEnd('*'), StringComparison.Ordinal))
                .OrderByDescending(r => r.Key.Length).Select(r => r.Value).FirstOrDefault();
        }
    }

    /// <summary>A real file from FilesDirectory: HEAD gives Content-Length, a "bytes=a-b" Range gives 206 with Content-Range.</summary>
    private async Task ServeFile(HttpListenerContext ctx, string path)
    {
        var file = Path.GetFullPath(Path.Combine(FilesDirectory, Uri.UnescapeDataString(path).TrimStart('/')));
        if (!file.StartsWith(FilesDirectory + Path.DirectorySeparatorChar, StringComparison.Ordinal) || !File.Exists(file))
        {
            await WriteTextAsync(ctx, "not found " + path, status: 404);
            return;
        }
        using var stream = File.OpenRead(file);
        long length = stream.Length, start = 0, end = length - 1;
        var response = ctx.Response;
        response.ContentType = "application/octet-stream";
        response.AddHeader("Accept-Ranges", "bytes");
        var range = ctx.Request.Headers["Range"];
        if (range != null && range.StartsWith("bytes=") && !range.Contains(","))
        {
            var parts = range.Substring(6).Split('-');
            if (parts[0].Length == 0) start = Math.Max(0, length - long.Parse(parts[1]));
            else
            {
                start = long.Parse(parts[0]);
                if (parts[1].Length > 0) end = Math.Min(end, long.Parse(parts[1]));
            }
            if (start >= length || start > end)
            {
                response.StatusCode = 416;
                response.AddHeader("Content-Range", $"bytes */{length}");
                response.ContentLength64 = 0;
                return;
            }
            response.StatusCode = 206;
            response.AddHeader("Content-Range", $"bytes {start}-{end}/{length}");
        }
        response.ContentLength64 = end - start + 1;
        if (ctx.Request.HttpMethod == "HEAD") return;
        stream.Position = start;
        var buffer = new byte[81920];
        for (var left = end - start + 1; left > 0;)
        {
            var read = await stream.ReadAsync(buffer, 0, (int)Math.Min(buffer.Length, left));
            if (read == 0) break;
            await response.OutputStream.WriteAsync(buffer, 0, read);
            left -= read;
        }
    }

    /// <summary>
    /// Mono's HttpListener has no AcceptWebSocketAsync (NotImplementedException): there the RFC 6455 handshake is
    /// written on the listener's own connection, and the runtime's managed WebSocket (WebSocket.CreateFromStream,
    /// public in Mono but not in the net48 reference) does the framing.
    /// </summary>
    private static async Task ServeWebSocket(HttpListenerContext ctx, Func<WebSocket, Task> handler)
    {
        WebSocket ws;
        Socket socket = null;
        try
        {
            ws = (await ctx.AcceptWebSocketAsync(null)).WebSocket;
        }
        catch (NotImplementedException)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic;
            var connection = typeof(HttpListenerContext).GetField("cnc", flags).GetValue(ctx);
            socket = (Socket)connection.GetType().GetField("sock", flags).GetValue(connection);
            // Owning the socket lets WebSocket.Abort/Dispose drop the connection.
            var stream = new NetworkStream(socket, true);
            string accept;
            using (var sha1 = SHA1.Create())
                accept = Convert.ToBase64String(sha1.ComputeHash(Encoding.ASCII.GetBytes(ctx.Request.Headers["Sec-WebSocket-Key"] + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
            var head = Encoding.ASCII.GetBytes($"HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: {accept}\r\n\r\n");
            await stream.WriteAsync(head, 0, head.Length);
            ws = (WebSocket)typeof(WebSocket).GetMethod("CreateFromStream", new[] { typeof(Stream), typeof(bool), typeof(string), typeof(TimeSpan) })
                .Invoke(null, new object[] { stream, true, null, TimeSpan.FromSeconds(30) });
        }
        try
        {
            await handler(ws);
        }
        finally
        {
            ws.Dispose();
            if (socket != null) socket.Close();
            else ctx.Response.Abort();
        }
    }

    private static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    public static void Main(string[] args)
    {
        int port = 0;
        string files = null;
        var accounts = new List<string[]>();
        string[] distrib = null;
        for (var i = 0; i + 1 < args.Length; i += 2)
        {
            if (args[i] == "--port") port = int.Parse(args[i + 1]);
            else if (args[i] == "--files") files = args[i + 1];
            else if (args[i] == "--account") accounts.Add(args[i + 1].Split(':'));
            else if (args[i] == "--launcher-distrib") distrib = args[i + 1].Split(':'); // VERSION:FILE, FILE in the files folder
        }
        var server = new StandInServer(port, files);
        // --account login:password[:activate] — "activate": the account's new devices need the activation code.
        foreach (var account in accounts)
            server.AddAccount(account[0], account[1], account.Length > 2 && account[2] == "activate");
        if (distrib != null) server.LauncherPackage = (distrib[0], distrib[1]);
        server.Start();
        Console.WriteLine(server.BaseUri);
        Thread.Sleep(Timeout.Infinite);
    }
}
