// A stand-in for the download mirrors' metadata documents (the files themselves, with HEAD and Range, are served by
// StandInServer.ServeFile). For a real file F it answers "F.v4.metadata.N" (the downloader) and "F.metadata?chunkSize=N"
// (the consistency checker) with {"FleSize", "ChunkSize", "Checksums"}: one checksum per N-byte chunk, the Int32 sum of
// its bytes. A real file with the metadata name is served as it is.
using System;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace StandIn;

public partial class StandInServer
{
    private static readonly Regex MetadataPath = new Regex(@"^(?<file>.+)\.v4\.metadata\.(?<chunk>\d+)$");

    partial void RegisterDownloads()
    {
        Map("GET", "/*", ServeDownload);
        Map("HEAD", "/*", ServeDownload);
    }

    private async Task ServeDownload(HttpListenerContext ctx)
    {
        var path = ctx.Request.Url.AbsolutePath;
        if (!File.Exists(LocalPath(path)))
        {
            string source = null;
            var chunkSize = 0;
            var match = MetadataPath.Match(path);
            if (match.Success)
            {
                source = match.Groups["file"].Value;
                chunkSize = int.Parse(match.Groups["chunk"].Value);
            }
            else if (path.EndsWith(".metadata", StringComparison.Ordinal) && int.TryParse(ctx.Request.QueryString["chunkSize"], out chunkSize))
                source = path.Substring(0, path.Length - ".metadata".Length);

            var sourceFile = source == null ? null : LocalPath(source);
            if (sourceFile != null && chunkSize > 0 && File.Exists(sourceFile))
            {
                await WriteJsonAsync(ctx, Metadata(sourceFile, chunkSize));
                return;
            }
        }
        await ServeFile(ctx, path);
    }

    /// <summary>The file under FilesDirectory for a request path; null outside it.</summary>
    private string LocalPath(string path)
    {
        var file = Path.GetFullPath(Path.Combine(FilesDirectory, Uri.UnescapeDataString(path).TrimStart('/')));
        return file.StartsWith(FilesDirectory + Path.DirectorySeparatorChar, StringComparison.Ordinal) ? file : null;
    }

    private static object Metadata(string file, int chunkSize)
    {
        var data = File.ReadAllBytes(file);
        var checksums = new int[(data.Length + chunkSize - 1) / chunkSize];
        for (var i = 0; i < data.Length; i++)
            checksums[i / chunkSize] = unchecked(checksums[i / chunkSize] + data[i]);
        return new { FleSize = (long)data.Length, ChunkSize = chunkSize, Checksums = checksums };
    }
}
