using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Eft.Launcher.Network.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

internal class CaptchaHandler : DelegatingHandler {
    private readonly ICaptchaHandler _captchaHandler;
    private readonly ILogger<CaptchaHandler> _logger;
    private readonly HttpClientHandler _httpClientHandler;
    private readonly ManualResetEventSlim _gate = new ManualResetEventSlim(true);
    private int _waiters;

    public CaptchaHandler(ICaptchaHandler captchaHandler, IServiceProvider serviceProvider, HttpClientHandler httpClientHandler) : base(httpClientHandler) {
        _captchaHandler = captchaHandler;
        _logger = serviceProvider.GetRequiredService<ILogger<CaptchaHandler>>();
        _httpClientHandler = httpClientHandler;
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) {
        // Wait for the gate to open, unless the cancellation token is canceled.
        _gate.Wait(cancellationToken);

        var response = await base.SendAsync(request, cancellationToken);
        if (IsCloudFlareCaptcha(response)) {
            // The first request to see a challenge gets 1 and becomes the one that solves it.
            // Later ones get higher numbers and wait for it.
            var waiters = Interlocked.Increment(ref _waiters);
            if (waiters == 1)
                // close the gate.
                _gate.Reset();
            else if (waiters == ServicePointManager.DefaultConnectionLimit) {
                // Too many requests are waiting: give up waiting and return the response as is.
                Interlocked.Decrement(ref _waiters);
                // The count reaching the default connection limit is taken as a sign that the
                // challenge is not specific to this request. The response is returned unsolved and
                // this request's count is removed.
                _logger.LogWarning("Captcha wide-misclassification");
                return response;
            }
            // Only the first request runs the challenge handler, which receives the shared client
            // handler so its cookies are available.
            if (waiters == 1) {
                try {
                    // wait until the captcha is solved.
                    var captchaHandled = await _captchaHandler.Handle(response, _httpClientHandler);
                    if (!captchaHandled) {
                        _logger.LogWarning("Unable to solve Captcha");
                        // If the challenge is not solved, this request fails, and the finally
                        // block still reopens the gate for the waiting requests.
                        throw new CloudflareCaptchaException("Unable to solve Captcha", GetCaptchaSitekey(response));
                    }

                    // Workaround: if the target returned 403 (i.e., the request that triggered the block),
                    // try repeating the request with the new cookies
                    if (response.StatusCode == HttpStatusCode.Forbidden) {
                        // The blocked request is sent again here, now carrying the cookies from
                        // the solved challenge.
                        _logger.LogWarning("Recovered from captcha - repeat request");

                        // Remove old cookies from original headers if present
                        if (request.Headers != null && request.Headers.Contains("Cookie")) {
                            // Any stale Cookie header is removed first so that only the cookies
                            // issued after the challenge are sent.
                            request.Headers.Remove("Cookie");
                        }

                        // pull new cookies
                        if (_httpClientHandler?.CookieContainer != null && request.RequestUri != null) {
                            var cookieHeader = _httpClientHandler.CookieContainer.GetCookieHeader(request.RequestUri);
                            if (!string.IsNullOrEmpty(cookieHeader)) {
                                // TryAddWithoutValidation sends the container's header string
                                // without reformatting it. An empty string adds no header.
                                request.Headers.TryAddWithoutValidation("Cookie", cookieHeader);
                            }
                        }

                        // repeat the request
                        response = await base.SendAsync(request, cancellationToken);
                    }
                } finally {
                    // open the gate
                    _gate.Set();
                    // reset counter
                    _waiters = 0;
                }
            } else {
                // gate is closed - block until captcha solved.
                _gate.Wait(cancellationToken);
                // Once the gate opens, each waiting request sends its own request again, now
                // carrying the cookies from the solved challenge.
                response = await base.SendAsync(request, cancellationToken);
            }
        }

        // cannot satisfy captcha
        if (response.StatusCode == HttpStatusCode.Forbidden) {
            // A 403 that is still here marks the request so that
            // CloudFlareCaptchaHandler.SuppressCaptcha logs it at Information level.
            request.Properties.Add(CloudFlareCaptchaHandler.SuppressCaptcha, LogLevel.Information);
            var sitekey = GetCaptchaSitekey(response);
            // The exception is thrown only when the 403 carries a sitekey header; a plain 403 is
            // returned unchanged.
            if (sitekey != null) {
                throw new CloudflareCaptchaException("CloudFlare returned a Captcha again after trying to solve it", sitekey);
            }
        }

        return response;
    }

    /// <summary>
    /// Check if this response was mitigated by cloudflare
    /// </summary>
    /// <param name="response">The response to check</param>
    /// <returns></returns>
    private static bool IsCloudFlareCaptcha(HttpResponseMessage response) {
        // A challenge needs both a 403 status and a CF-Mitigated header containing "challenge"; a
        // 403 without that header is an ordinary denial.
        return response.StatusCode == HttpStatusCode.Forbidden &&
               response.Headers.TryGetValues("CF-Mitigated", out var mitigated) &&
               mitigated != null &&
               mitigated.Contains("challenge");
    }

    /// <summary>
    ///  Extract the cf sitekey from the response headers.
    /// </summary>
    /// <param name="response">The response message to check</param>
    /// <returns></returns>
    private static string GetCaptchaSitekey(HttpResponseMessage response) {
        // Returns the first cf-chl-out-s value, or null when the header is absent.
        return response.Headers.TryGetValues("cf-chl-out-s", out var values) && values != null ? values.FirstOrDefault() : null;
    }
}
