/*
 * Fetches browser requests for a registered scheme through one shared HttpClient, built with a
 * 30-second timeout, cache-control and ETag handling over a file cache, and a cookie container.
 * Each request gets its own handler, which downloads the full response on a worker thread and
 * returns the body, MIME type and status to CEF.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using CefSharp;
using Eft.Launcher.Network.Http;
using Microsoft.Extensions.Logging;

internal class HttpSchemeHandlerFactory : ISchemeHandlerFactory
{
    private readonly HttpClient _httpClient;

    public HttpSchemeHandlerFactory(IHttpClientBuilder httpClientBuilder, CookieContainer cookieContainer, System.Runtime.Caching.IFileCache fileCache)
    {
        _httpClient = httpClientBuilder
            .WithTimeout(TimeSpan.FromSeconds(30))
            .AddCacheControl(fileCache)
            .AddEtag(fileCache)
            .WithCookieContainer(cookieContainer)
            .WithoutCaptcha()
            .Build();
    }

    /// <inheritdoc/>
    public IResourceHandler? Create(IBrowser browser, IFrame frame, string schemeName, IRequest request)
    {
        // A new handler per request is needed because each one keeps its own response stream and
        // status; only the client is shared.
        return new HttpResourceHandler(_httpClient);
    }
}

internal class HttpResourceHandler : ResourceHandler
{
    private readonly HttpClient _httpClient;

    public HttpResourceHandler(HttpClient httpClient)
        : base("", null)
    {
        _httpClient = httpClient;
    }

    /// <inheritdoc/>
    public override CefReturnValue ProcessRequestAsync(IRequest request, ICallback callback)
    {
        Task.Run(async () =>
        {
            using (callback)
            {
                try
                {
                    using var httpResponse = await _httpClient.GetAsync(request.Url);
                    var bytes = await httpResponse.Content.ReadAsByteArrayAsync();
                    Stream = new MemoryStream(bytes);
                    MimeType = httpResponse.Content.Headers.ContentType?.MediaType ?? "application/octet-stream";
                    // GetAsync does not throw on non-success statuses, so a 404 body is passed on
                    // with its code; only failures such as a timeout reach Cancel.
                    StatusCode = (int)httpResponse.StatusCode;
                    callback.Continue();
                }
                catch
                {
                    callback.Cancel();
                }
            }
        });

        return CefReturnValue.ContinueAsync;
    }
}
