using System;
using System.Diagnostics;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Eft.Launcher.Network.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Eft.Launcher.Base.Network.Http;

/// <summary>
/// Logs each request with its status and time; a failed one as a warning, or at the level a request asks for
/// through <see cref="CloudFlareCaptchaHandler.SuppressCaptcha"/>.
/// </summary>
internal class LoggingHandler : DelegatingHandler
{
    private readonly ILogger _logger;

    public LoggingHandler(string loggerName, IServiceProvider serviceProvider, HttpMessageHandler innerHandler) : base(innerHandler)
    {
        _logger = serviceProvider.GetRequiredService<ILoggerFactory>().CreateLogger(loggerName);
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var stopwatch = Stopwatch.StartNew();
        _logger.LogDebug("{Method} {Uri}", request.Method, request.RequestUri);
        try
        {
            var response = await base.SendAsync(request, cancellationToken);
            var level = response.IsSuccessStatusCode ? LogLevel.Debug : LogLevel.Warning;
            if (request.Properties.TryGetValue(CloudFlareCaptchaHandler.SuppressCaptcha, out var suppressed) && suppressed is LogLevel suppressedLevel)
                level = suppressedLevel;
            _logger.Log(level, "{Method} {Uri}: {StatusCode} in {Elapsed} ms", request.Method, request.RequestUri, (int)response.StatusCode, stopwatch.ElapsedMilliseconds);
            return response;
        }
        catch (Exception e)
        {
            _logger.LogWarning(e, "{Method} {Uri} failed after {Elapsed} ms", request.Method, request.RequestUri, stopwatch.ElapsedMilliseconds);
            throw;
        }
    }
}
