// A stand-in for CefSharp's ResourceHandler: holds the stream, mime type and status a scheme handler answers with.
using System.IO;
using System.Net;
using System.Text;

namespace CefSharp
{
    public class ResourceHandler : IResourceHandler
    {
        public const string DefaultMimeType = "text/html";

        public ResourceHandler(string mimeType = DefaultMimeType, Stream stream = null, bool autoDisposeStream = false, string charset = null)
        {
            MimeType = mimeType;
            Stream = stream;
            AutoDisposeStream = autoDisposeStream;
            Charset = charset;
            StatusCode = (int)HttpStatusCode.OK;
        }

        public Stream Stream { get; set; }

        public string MimeType { get; set; }

        public string Charset { get; set; }

        public int StatusCode { get; set; }

        public bool AutoDisposeStream { get; set; }

        public virtual CefReturnValue ProcessRequestAsync(IRequest request, ICallback callback)
        {
            callback.Dispose();
            return CefReturnValue.Continue;
        }

        public static IResourceHandler ForErrorMessage(string html, HttpStatusCode statusCode)
        {
            var stream = new MemoryStream(Encoding.UTF8.GetBytes(html));
            return new ResourceHandler(DefaultMimeType, stream, true) { StatusCode = (int)statusCode };
        }

        public static IResourceHandler FromFilePath(string fileName, string mimeType = null, bool autoDisposeStream = false)
        {
            var stream = File.OpenRead(fileName);
            return new ResourceHandler(mimeType ?? Cef.GetMimeType(Path.GetExtension(fileName)), stream, autoDisposeStream);
        }

        public virtual void Dispose()
        {
            if (AutoDisposeStream)
            {
                Stream?.Dispose();
                Stream = null;
            }
        }
    }
}
