using System;
using System.Net.Http;
using System.Runtime.Caching;
using System.Threading;
using System.Threading.Tasks;
using Eft.Launcher.Base.Network.Http;
using Microsoft.Extensions.Logging;

namespace Eft.Launcher.Base.Network.Http {
    /// <summary>
    /// HTTP message handler that implements Cache-Control directives.
    /// Responses may be cached if they were sent with a Cache-Control header field which allows the response to be cached.
    /// </summary>

    public class CacheControlMessageHandler : DelegatingHandler {
        /// <summary>
        /// Prefix of the local cache key
        /// </summary>
        private const string CacheKeyPrefix = "cacheControl";
        private readonly IFileCache _cache;
        private readonly ILogger _logger;

        /// <summary>
        /// Instantiates a new instance of a <code>CacheControlMessageHandler</code>
        /// </summary>
        /// <param name="innerHandler">Primary HttpMessageHandler for the next level of indirection</param>
        /// <param name="cache">The local cache storage</param>
        /// <param name="logger">Logger</param>
        public CacheControlMessageHandler(HttpMessageHandler innerHandler, IFileCache cache, ILogger<CacheControlMessageHandler> logger) : base(innerHandler) {
            _cache = cache;
            _logger = logger;
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) {
            // The key depends only on the URI, so GETs of the same URI share one entry whatever
            // their headers; other methods neither read nor store entries.
            var key = request.GetCacheKey(CacheKeyPrefix);
            try {
                // Retrieve a cached version of the response
                var cachedResponse = request.IsCacheable() ? _cache.GetCachedHttpResponse(key) : null;
                // A stored entry is returned without reaching the inner handler, so no network
                // call is made while it lasts.
                if (cachedResponse != null) {
                    _logger.LogDebug("Fetched {Url} from cached response", request.RequestUri);
                    return cachedResponse;
                }
            }
            catch(Exception ex) {
                // A failed cache read is logged and treated as a miss, so the request still goes
                // to the network.
                _logger.LogError(ex, "Failed to get cached response for key {0}", key);
            }
            
            // Bypass cache, and fetch anew
            var response = await base.SendAsync(request, cancellationToken);

            // Cache it away (for Max(Cache-Control), if response is Cacheable)
            try {
                // Only responses that pass IsCacheable are stored, and each is kept for exactly
                // its Cache-Control max-age. For example, max-age=300 keeps the entry for 300
                // seconds.
                if (response.IsCacheable()) {
                    _cache.SaveHttpResponseToCache(key, response, response.Headers.CacheControl.MaxAge.Value);
                    _logger.LogDebug("Cached {Url} for {Seconds}s from cached response", request.RequestUri, response.Headers.CacheControl.MaxAge.Value.TotalSeconds);
                }
            }
            catch (Exception ex) {
                // A failed save is logged only; the fresh response is still returned to the
                // caller.
                _logger.LogError(ex, "Failed to cache response for key {Url}", request.RequestUri);
            }

            return response;
        }
    }
}
