using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;

namespace Eft.Launcher.Base.Network.Http;

/// <summary>
/// A response as bytes for the file cache: status, reason, version, headers, content headers and body.
/// </summary>
public static class HttpResponseSerializer
{
    public static byte[] Serialize(HttpResponseMessage response)
    {
        byte[] body = null;
        if (response.Content != null)
        {
            // Buffering keeps the body readable for the caller after it has been copied here.
            response.Content.LoadIntoBufferAsync().GetAwaiter().GetResult();
            body = response.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
        }

        using var stream = new MemoryStream();
        using (var writer = new BinaryWriter(stream, Encoding.UTF8, true))
        {
            writer.Write((int)response.StatusCode);
            writer.Write(response.ReasonPhrase ?? string.Empty);
            writer.Write(response.Version.ToString());
            WriteHeaders(writer, response.Headers);
            writer.Write(body != null);
            if (body != null)
            {
                WriteHeaders(writer, response.Content.Headers);
                writer.Write(body.Length);
                writer.Write(body);
            }
        }
        return stream.ToArray();
    }

    public static HttpResponseMessage Deserialize(byte[] bytes)
    {
        using var reader = new BinaryReader(new MemoryStream(bytes), Encoding.UTF8);
        var response = new HttpResponseMessage((HttpStatusCode)reader.ReadInt32())
        {
            ReasonPhrase = reader.ReadString(),
            Version = System.Version.Parse(reader.ReadString()),
        };
        var headers = ReadHeaders(reader);
        if (reader.ReadBoolean())
        {
            var contentHeaders = ReadHeaders(reader);
            response.Content = new ByteArrayContent(reader.ReadBytes(reader.ReadInt32()));
            foreach (var header in contentHeaders)
                response.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
        }
        foreach (var header in headers)
            response.Headers.TryAddWithoutValidation(header.Key, header.Value);
        return response;
    }

    private static void WriteHeaders(BinaryWriter writer, System.Net.Http.Headers.HttpHeaders headers)
    {
        var list = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>>();
        foreach (var header in headers)
        foreach (var value in header.Value)
            list.Add(new System.Collections.Generic.KeyValuePair<string, string>(header.Key, value));
        writer.Write(list.Count);
        foreach (var header in list)
        {
            writer.Write(header.Key);
            writer.Write(header.Value);
        }
    }

    private static System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>> ReadHeaders(BinaryReader reader)
    {
        var count = reader.ReadInt32();
        var list = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>>(count);
        for (var i = 0; i < count; i++)
            list.Add(new System.Collections.Generic.KeyValuePair<string, string>(reader.ReadString(), reader.ReadString()));
        return list;
    }
}
