// A stand-in for the launcher backend and the per-branch game backend: game packages and their update chains (files
// from FilesDirectory), the launcher's own package, game servers, datacenters and the matching configuration, game
// sessions (refused until a test grants the game), activation codes. Answers are the API envelope under the keys the
// launcher computes (StringTable tokens), deflated (zlib) when the client accepts it.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace StandIn;

public partial class StandInServer
{
    // StringTable.grq(49995/49991/44454/44509): the envelope's code, message, data and args keys.
    public const string BackendCodeKey = "t49995", BackendMessageKey = "t49991", BackendDataKey = "t44454", BackendArgsKey = "t44509";
    public const int DeprecatedCode = 300;
    public const int NotOwnedCode = 201001;
    public const int CodeNotFoundCode = 305001;

    private readonly object _backendLock = new object();
    private readonly List<(string Game, string Branch, string Version, string File)> _gamePackages = new List<(string, string, string, string)>();
    private readonly List<(string Game, string Branch, string From, string To, string File)> _gameUpdates = new List<(string, string, string, string, string)>();
    private bool _gameOwned;

    /// <summary>The launcher's own package: version and file (relative to FilesDirectory); none means deprecated.</summary>
    public (string Version, string File)? LauncherPackage { get; set; }

    public JObject LauncherConfiguration { get; } = new JObject();

    public List<JToken> Analytics { get; } = new List<JToken>();

    public List<(string Ip, int Port)> GameServers { get; } = new List<(string, int)>();

    /// <summary>Name, region, addresses, average wait (seconds, null for none) and the region's ping limit (ms, null for none).</summary>
    public List<(string Name, string Region, string[] Ips, int? AvgWaitTimeS, int? MaxPingMs)> Datacenters { get; } = new List<(string, string, string[], int?, int?)>();

    public HashSet<string> SelectedDatacenters { get; } = new HashSet<string>();

    public int? MaxPing { get; set; }

    public HashSet<string> ActivationCodes { get; } = new HashSet<string>();

    public List<JToken> GameStarts { get; } = new List<JToken>();

    public void AddGamePackage(string game, string branch, string version, string file)
    {
        lock (_backendLock) _gamePackages.Add((game, branch, version, file));
    }

    public void AddGameUpdate(string game, string branch, string fromVersion, string toVersion, string file)
    {
        lock (_backendLock) _gameUpdates.Add((game, branch, fromVersion, toVersion, file));
    }

    /// <summary>Only a test grants the game: until then a game session is refused as not owned.</summary>
    public void GrantGame()
    {
        lock (_backendLock) _gameOwned = true;
    }

    /// <summary>The games (GameDto JSON) the user profile lists.</summary>
    public JArray ProfileGames { get; } = new JArray();

    partial void RegisterLauncherBackend()
    {
        Map("POST", "/launcher/profile", ctx => WriteBackendAsync(ctx, new JObject { ["games"] = ProfileGames }));
        Map("GET", "/launcher/package", ctx => WriteBackendAsync(ctx, LauncherPackageData()));
        Map("POST", "/launcher/distrib", ctx => WriteBackendAsync(ctx, LauncherPackageData()));
        Map("GET", "/launcher/configuration", ctx => WriteBackendAsync(ctx, LauncherConfiguration));
        Map("POST", "/launcher/analytics", async ctx =>
        {
            var json = await ReadJsonAsync(ctx);
            lock (Analytics) Analytics.Add(json);
            await WriteBackendAsync(ctx, null);
        });
        Map("GET", "/launcher/games/*", ServeGame);
    }

    partial void RegisterGameBackend()
    {
        Map("POST", "/launcher/servers/list", ctx => WriteBackendAsync(ctx, new JArray(GameServers.Select(s => new JObject { ["ip"] = s.Ip, ["port"] = s.Port }))));
        Map("POST", "/launcher/datacenters/list", ctx => WriteBackendAsync(ctx, DatacentersData()));
        Map("POST", "/launcher/data/matching_configuration", async ctx =>
        {
            // The matching window's JSON: the first property of the root object lists the chosen datacenters.
            var names = JObject.Parse(await ReadTextAsync(ctx)).First.First.Values<string>().ToList();
            lock (_backendLock)
            {
                SelectedDatacenters.Clear();
                SelectedDatacenters.UnionWith(names.Where(n => Datacenters.Any(d => d.Name == n)));
            }
            await WriteBackendAsync(ctx, null);
        });
        Map("POST", "/launcher/game/start", StartGame);
        Map("POST", "/launcher/matching/cancel", ctx => WriteBackendAsync(ctx, null));
        Map("POST", "/launcher/client/code/activate", async ctx =>
        {
            var code = (string)(await ReadJsonAsync(ctx))?["activationCode"];
            bool known;
            lock (_backendLock) known = code != null && ActivationCodes.Remove(code);
            if (known) await WriteBackendAsync(ctx, new JObject { ["activationCode"] = code, ["activated"] = true });
            else await WriteBackendAsync(ctx, null, CodeNotFoundCode, "The code is not known", new JArray(code));
        });
    }

    private JToken LauncherPackageData()
    {
        var package = LauncherPackage;
        if (package == null) return null;
        return new JObject
        {
            ["version"] = package.Value.Version,
            ["hash"] = FileMd5(package.Value.File),
            ["downloadUri"] = new Uri(BaseUri, package.Value.File).ToString(),
        };
    }

    /// <summary>/launcher/games/{game}/package?branch=B[&amp;type=V] and /launcher/games/{game}/updates?branch=B.</summary>
    private Task ServeGame(HttpListenerContext ctx)
    {
        var parts = ctx.Request.Url.AbsolutePath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
        var game = Uri.UnescapeDataString(parts[2]);
        var branch = ctx.Request.QueryString["branch"];
        var version = ctx.Request.QueryString["type"];
        lock (_backendLock)
        {
            if (parts[3] == "package")
            {
                // The latest package of the branch, or the asked version; an older or unknown one is deprecated.
                var packages = _gamePackages.Where(p => p.Game == game && p.Branch == branch).OrderBy(p => Version.Parse(p.Version)).ToList();
                var package = version == null ? packages.LastOrDefault() : packages.LastOrDefault(p => p.Version == version);
                if (package.File == null || package.Version != packages.Last().Version)
                    return WriteBackendAsync(ctx, null, DeprecatedCode, "The version is deprecated");
                return WriteBackendAsync(ctx, new JObject
                {
                    ["version"] = package.Version,
                    ["downloadUri"] = new Uri(BaseUri, package.File).ToString(),
                    ["requiredFreeSpace"] = RequiredFreeSpace(package.File),
                });
            }

            // The update chain of the branch, oldest first; a branch with no package and no update is unknown.
            var updates = _gameUpdates.Where(u => u.Game == game && u.Branch == branch).OrderBy(u => Version.Parse(u.To)).ToList();
            if (updates.Count == 0 && !_gamePackages.Any(p => p.Game == game && p.Branch == branch))
                return WriteBackendAsync(ctx, null, DeprecatedCode, "The branch is not known");
            return WriteBackendAsync(ctx, new JArray(updates.Select(u => new JObject
            {
                ["fromVersion"] = u.From,
                ["version"] = u.To,
                ["downloadUri"] = new Uri(BaseUri, u.File).ToString(),
            })));
        }
    }

    private JToken DatacentersData()
    {
        lock (_backendLock)
        {
            var data = new JObject
            {
                ["datacenters"] = new JArray(SelectedDatacenters.ToArray()),
                ["Datacenters"] = new JArray(Datacenters.Select(d =>
                {
                    var dc = new JObject { ["Name"] = d.Name, ["Region"] = d.Region, ["Ips"] = new JArray(d.Ips) };
                    if (d.AvgWaitTimeS != null) dc["AvgWaitTimeS"] = d.AvgWaitTimeS;
                    if (d.MaxPingMs != null) dc["MaxPingMs" + d.Region] = d.MaxPingMs;
                    return dc;
                })),
            };
            if (MaxPing != null) data["MaxPing"] = MaxPing;
            return data;
        }
    }

    private async Task StartGame(HttpListenerContext ctx)
    {
        var request = await ReadJsonAsync(ctx);
        bool owned;
        lock (_backendLock)
        {
            GameStarts.Add(request);
            owned = _gameOwned;
        }
        if (!owned)
        {
            await WriteBackendAsync(ctx, null, NotOwnedCode, "The game is not owned");
            return;
        }
        await WriteBackendAsync(ctx, new JObject
        {
            ["session"] = Guid.NewGuid().ToString("N"),
            ["queued"] = QueueAhead > 0,
            ["position"] = QueueAhead,
            ["estimate"] = (int)(QueueAhead * QueueStep.TotalSeconds),
        });
    }

    /// <summary>The package itself and, for a zip, what it unpacks to.</summary>
    private long RequiredFreeSpace(string file)
    {
        var path = Path.Combine(FilesDirectory, file);
        var length = new FileInfo(path).Length;
        try
        {
            using var zip = ZipFile.OpenRead(path);
            return length + zip.Entries.Sum(e => e.Length);
        }
        catch (InvalidDataException)
        {
            return length;
        }
    }

    private string FileMd5(string file)
    {
        using var md5 = MD5.Create();
        using var stream = File.OpenRead(Path.Combine(FilesDirectory, file));
        return BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
    }

    private static Task WriteBackendAsync(HttpListenerContext ctx, JToken data, int code = 0, string message = null, JToken args = null) =>
        WriteEnvelopeAsync(ctx, new JObject
        {
            [BackendCodeKey] = code,
            [BackendMessageKey] = message,
            [BackendDataKey] = data,
            [BackendArgsKey] = args,
        });

    /// <summary>An envelope is always HTTP 200; it is deflated (zlib) when the request accepts deflate.</summary>
    private static async Task WriteEnvelopeAsync(HttpListenerContext ctx, JObject envelope)
    {
        var body = Encoding.UTF8.GetBytes(envelope.ToString(Formatting.None));
        var accept = ctx.Request.Headers["Accept-Encoding"] ?? "";
        if (accept.Split(',').Any(e => e.Trim().StartsWith("deflate", StringComparison.OrdinalIgnoreCase)))
        {
            body = Zlib(body);
            ctx.Response.AddHeader("Content-Encoding", "deflate");
        }
        await WriteBytesAsync(ctx, body, "application/json; charset=utf-8");
    }

    /// <summary>zlib (RFC 1950): header, raw deflate, Adler-32 of the input (big-endian).</summary>
    private static byte[] Zlib(byte[] data)
    {
        using var output = new MemoryStream();
        output.WriteByte(0x78);
        output.WriteByte(0x9C);
        using (var deflate = new DeflateStream(output, CompressionMode.Compress, true))
            deflate.Write(data, 0, data.Length);
        uint a = 1, b = 0;
        foreach (var x in data)
        {
            a = (a + x) % 65521;
            b = (b + a) % 65521;
        }
        var adler = (b << 16) | a;
        output.Write(new[] { (byte)(adler >> 24), (byte)(adler >> 16), (byte)(adler >> 8), (byte)adler }, 0, 4);
        return output.ToArray();
    }
}
