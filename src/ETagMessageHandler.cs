using System;
using System.Net;
using System.Net.Http;
using System.Runtime.Caching;
using System.Threading;
using System.Threading.Tasks;
using Eft.Launcher.Base.Network.Http;
using Microsoft.Extensions.Logging;

/// <summary>
/// HTTP message handler that implements (Caching) ETag and If-None-Match Caching semantics
/// </summary>

internal class ETagMessageHandler : DelegatingHandler {
    const string IfNoneMatch = "If-None-Match";
    const string ETag = "eTag";

    private readonly IFileCache _cache;
    private readonly ILogger _logger;

    public ETagMessageHandler(HttpMessageHandler innerHandler, IFileCache cache, ILogger<ETagMessageHandler> logger) 
        : base(innerHandler) {
        _cache = cache;
        _logger = logger;
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) {
        // The key depends only on the URI and uses its own prefix, so it does not
        // clash with CacheControlMessageHandler entries.
        var key = request.GetCacheKey("ETagHandler");

        HttpResponseMessage cachedResponse = null;
        try {
            // Retrieve a cached version of the response
            cachedResponse = _cache.GetCachedHttpResponse(key);
        }
        catch(Exception ex) {
            // A failed read is logged and treated as having no stored copy, so the request is sent
            // unconditionally.
            _logger.LogError(ex, "Failed to get cached response for key {0}", key);
        }

        // Add ETag if cached response exists
        if (cachedResponse?.Headers.ETag != null) {
            // Only a stored response that has an ETag turns the request into a conditional one.
            request.Headers.Add(IfNoneMatch, cachedResponse.Headers.ETag.ToString());
            _logger.LogDebug("Added eTag header for {Url}", request.RequestUri);
        }

        // Bypass cache, and fetch anew
        var response = await base.SendAsync(request, cancellationToken);

        // based on the HttpStatusCode, use cached response
        if (cachedResponse != null && response.StatusCode == HttpStatusCode.NotModified) {
            // On 304 the network response carries no body and is disposed; the stored copy is
            // returned in its place.
            response.Dispose();
            return cachedResponse;
        }

        // No local cache or content changed
        if (response.Headers.ETag != null) {
            try {
                // Keep the response for 7 days.
                _cache.SaveHttpResponseToCache(key, response, TimeSpan.FromDays(7));
                _logger.LogDebug("Cached {Url} to {File}", request.RequestUri, key);
            }
            catch (Exception ex) {
                _logger.LogError(ex, "Failed to cache response for key {File}", key);
            }
            
        }

        // return remote response
        return response;
    }
}
