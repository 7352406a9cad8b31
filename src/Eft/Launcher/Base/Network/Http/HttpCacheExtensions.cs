using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.Caching;
using System.Security.Cryptography;
using System.Text;
namespace Eft.Launcher.Base.Network.Http;

public static class HttpCacheExtensions
{
    public static HttpResponseMessage GetCachedHttpResponse(this IFileCache cache, string key)
    {
        // A missing key yields null, which is returned as a cache miss.
        var serialized = (byte[])cache.Get(key);
        return serialized == null ? null : HttpResponseSerializer.Deserialize(serialized);
    }

    public static void SaveHttpResponseToCache(this IFileCache cache, string key, HttpResponseMessage response, TimeSpan expirationTime)
    {
        // Expiry is absolute: a 5-minute expirationTime set at 12:00 UTC expires at 12:05 UTC
        // however often the entry is read.
        var absoluteExpiration = DateTimeOffset.UtcNow + expirationTime;
        var serialized = HttpResponseSerializer.Serialize(response);
        cache.Set(key, serialized, absoluteExpiration);
    }
    
    public static bool IsCacheable(this HttpResponseMessage response)
    {
        if (response.RequestMessage is not { } request)
        {
            return false;
        }

        // A request counts as cacheable only when it is a GET with a URI to key the entry on.
        if (!request.IsCacheable())
        {
            return false;
        }

        // A response is cacheable only with an explicit Cache-Control max-age above zero; a
        // missing header, no max-age or max-age=0 all mean no caching.
        return response.Headers.CacheControl is { MaxAge: { } maxAge } && maxAge != TimeSpan.Zero;
    }

    public static bool IsCacheable(this HttpRequestMessage request) => request.RequestUri != null && request.Method == HttpMethod.Get;

    public static string GetCacheKey(this HttpRequestMessage request, string prefix)
    {
        // The whole URI is hashed, so distinct URIs get distinct keys that stay the same across runs.
        using (var sha256 = SHA256.Create())
            return prefix + "_" + sha256.ComputeHash(Encoding.UTF8.GetBytes(request.RequestUri.AbsoluteUri)).ToHex();
    }
}
