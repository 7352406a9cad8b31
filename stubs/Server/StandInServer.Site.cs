// A stand-in for the per-branch site: bug report uploads (multipart, kept with their fields and file, counted
// against a number of reports left), system info, the licence agreement state (not accepted until a test accepts
// it), the feedback form, and site resources served with an ETag (304 on If-None-Match) or, when a test turns it
// on, behind the front's challenge (403 with CF-Mitigated). Also the per-branch logs address, keeping the uploads.
// Paths and keys are the StringEncryptor tokens the launcher computes; answers are the API envelope.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace StandIn;

public partial class StandInServer
{
    // StringEncryptor hashes 45910/45915/45919: the envelope's code, message and data keys.
    public const string SiteCodeKey = "h45910", SiteMessageKey = "h45915", SiteDataKey = "h45919";
    public const string BugReportPath = "/h45283", SystemInfoPath = "/h45159", LicensePath = "/h45334", FeedbackFormPath = "/h46779";
    public const string BugReportsLeftKey = "h45276", ResultKey = "h45261", SystemInfoKey = "h45180", SystemInfoSaved = "h45122";
    public const string BugReportFilePart = "h45311";
    public const string SiteResourcesPath = "/site/resources/";
    public const int NoBugReportsLeftCode = 200001;
    public const string LogsPath = "/logs/";

    private readonly object _siteLock = new object();
    private bool _licenseAccepted;

    public sealed class BugReport
    {
        public string Id { get; set; }
        public Dictionary<string, string> Fields { get; } = new Dictionary<string, string>();
        public string FileName { get; set; }
        public byte[] File { get; set; }
    }

    public List<BugReport> BugReports { get; } = new List<BugReport>();

    public int BugReportsLeft { get; set; } = 5;

    public List<JToken> SystemInfos { get; } = new List<JToken>();

    /// <summary>The feedback categories the form offers.</summary>
    public List<string> FeedbackCategories { get; } = new List<string>();

    /// <summary>Site resources answer with the front's challenge, whose site key this is.</summary>
    public string FrontChallengeSitekey { get; set; }

    /// <summary>Uploaded log archives (the multipart file parts sent to the logs address).</summary>
    public List<byte[]> ReceivedLogs { get; } = new List<byte[]>();

    /// <summary>Only a test accepts the licence agreement.</summary>
    public void AcceptLicense()
    {
        lock (_siteLock) _licenseAccepted = true;
    }

    partial void RegisterSite()
    {
        Map("POST", BugReportPath, ReceiveBugReport);
        Map("POST", SystemInfoPath, async ctx =>
        {
            var info = (await ReadJsonAsync(ctx))?[SystemInfoKey];
            if (info == null || info.Type != JTokenType.Object)
            {
                await WriteSiteAsync(ctx, new JObject { [ResultKey] = "missing" });
                return;
            }
            lock (_siteLock) SystemInfos.Add(info);
            await WriteSiteAsync(ctx, new JObject { [ResultKey] = SystemInfoSaved });
        });
        Map("POST", LicensePath, ctx =>
        {
            lock (_siteLock) return WriteSiteAsync(ctx, new JObject { [ResultKey] = _licenseAccepted });
        });
        Map("POST", FeedbackFormPath, ctx =>
        {
            lock (_siteLock)
                return WriteSiteAsync(ctx, new JObject { ["categories"] = new JArray(FeedbackCategories.Select((c, i) => new JObject { ["id"] = i + 1, ["name"] = c })) });
        });
        Map("GET", SiteResourcesPath + "*", ServeSiteResource);
        Map("POST", LogsPath + "*", async ctx =>
        {
            var body = new MemoryStream();
            await ctx.Request.InputStream.CopyToAsync(body);
            var boundary = ctx.Request.ContentType?.Split(';').Select(p => p.Trim()).FirstOrDefault(p => p.StartsWith("boundary="))?.Substring(9).Trim('"');
            var files = ReadMultipart(body.ToArray(), boundary).Where(p => HeaderParameter(p.Headers, "filename") != null).Select(p => p.Content).ToList();
            lock (_siteLock) ReceivedLogs.AddRange(files);
            await WriteTextAsync(ctx, files.Count + " file(s)", status: files.Count > 0 ? 200 : 400);
        });
    }

    private async Task ReceiveBugReport(HttpListenerContext ctx)
    {
        byte[] body;
        using (var buffer = new MemoryStream())
        {
            await ctx.Request.InputStream.CopyToAsync(buffer);
            body = buffer.ToArray();
        }
        var boundary = ctx.Request.ContentType?.Split(';').Select(p => p.Trim()).FirstOrDefault(p => p.StartsWith("boundary="))?.Substring(9).Trim('"');
        var report = new BugReport { Id = Guid.NewGuid().ToString("N") };
        foreach (var (headers, content) in ReadMultipart(body, boundary))
        {
            var name = HeaderParameter(headers, "name");
            var fileName = HeaderParameter(headers, "filename");
            if (name == BugReportFilePart && fileName != null)
            {
                report.FileName = fileName;
                report.File = content;
            }
            else if (name != null)
                report.Fields[name] = Encoding.UTF8.GetString(content);
        }
        int left;
        lock (_siteLock)
        {
            if (BugReportsLeft <= 0 || report.File == null)
                left = -1;
            else
            {
                left = --BugReportsLeft;
                BugReports.Add(report);
            }
        }
        if (left < 0)
            await WriteSiteAsync(ctx, null, NoBugReportsLeftCode, report.File == null ? "No report file" : "No bug reports left");
        else
            await WriteSiteAsync(ctx, new JObject { [BugReportsLeftKey] = left, [ResultKey] = report.Id });
    }

    /// <summary>Files under the site's resources, with an ETag made from their content; 304 when it matches.</summary>
    private async Task ServeSiteResource(HttpListenerContext ctx)
    {
        if (FrontChallengeSitekey != null)
        {
            ctx.Response.AddHeader("CF-Mitigated", "challenge");
            ctx.Response.AddHeader("cf-chl-out-s", FrontChallengeSitekey);
            await WriteTextAsync(ctx, "challenge", "text/html", 403);
            return;
        }
        var relative = Uri.UnescapeDataString(ctx.Request.Url.AbsolutePath.Substring(SiteResourcesPath.Length));
        var file = Path.GetFullPath(Path.Combine(FilesDirectory, relative));
        if (!file.StartsWith(FilesDirectory + Path.DirectorySeparatorChar, StringComparison.Ordinal) || !File.Exists(file))
        {
            await WriteTextAsync(ctx, "not found", status: 404);
            return;
        }
        var bytes = File.ReadAllBytes(file);
        string etag;
        using (var md5 = MD5.Create())
            etag = "\"" + BitConverter.ToString(md5.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant() + "\"";
        ctx.Response.AddHeader("ETag", etag);
        if (ctx.Request.Headers["If-None-Match"] == etag)
        {
            ctx.Response.StatusCode = 304;
            ctx.Response.ContentLength64 = 0;
            return;
        }
        await WriteBytesAsync(ctx, bytes);
    }

    private static Task WriteSiteAsync(HttpListenerContext ctx, JToken data, int code = 0, string message = null) =>
        WriteEnvelopeAsync(ctx, new JObject { [SiteCodeKey] = code, [SiteMessageKey] = message, [SiteDataKey] = data });

    private static IEnumerable<(string Headers, byte[] Content)> ReadMultipart(byte[] body, string boundary)
    {
        if (boundary == null) yield break;
        var delimiter = Encoding.ASCII.GetBytes("--" + boundary);
        var position = IndexOf(body, delimiter, 0);
        while (position >= 0)
        {
            var start = position + delimiter.Length;
            if (start + 1 < body.Length && body[start] == '-' && body[start + 1] == '-') yield break;
            start += 2; // CRLF after the delimiter
            var next = IndexOf(body, delimiter, start);
            if (next < 0) yield break;
            var headersEnd = IndexOf(body, Encoding.ASCII.GetBytes("\r\n\r\n"), start);
            var headers = Encoding.UTF8.GetString(body, start, headersEnd - start);
            var contentStart = headersEnd + 4;
            var content = new byte[next - 2 - contentStart]; // CRLF before the delimiter
            Array.Copy(body, contentStart, content, 0, content.Length);
            yield return (headers, content);
            position = next;
        }
    }

    private static string HeaderParameter(string headers, string parameter)
    {
        var disposition = headers.Split(new[] { "\r\n" }, StringSplitOptions.None)
            .FirstOrDefault(h => h.StartsWith("Content-Disposition", StringComparison.OrdinalIgnoreCase));
        var part = disposition?.Split(';').Select(p => p.Trim()).FirstOrDefault(p => p.StartsWith(parameter + "=", StringComparison.OrdinalIgnoreCase));
        return part?.Substring(parameter.Length + 1).Trim('"');
    }

    private static int IndexOf(byte[] data, byte[] pattern, int from)
    {
        for (var i = from; i <= data.Length - pattern.Length; i++)
        {
            var j = 0;
            while (j < pattern.Length && data[i + j] == pattern[j]) j++;
            if (j == pattern.Length) return i;
        }
        return -1;
    }
}
