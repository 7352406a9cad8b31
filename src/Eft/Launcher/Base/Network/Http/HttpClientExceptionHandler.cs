using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Eft.Launcher.Network.Http;

namespace Eft.Launcher.Base.Network.Http;

/// <summary>
/// Turns transport failures into <see cref="NetworkException"/> and, when asked, an error status into
/// <see cref="WrongResponseHttpNetworkException"/>.
/// </summary>
internal class HttpClientExceptionHandler : DelegatingHandler
{
    private readonly bool _ensureSuccessStatusCodes;

    public HttpClientExceptionHandler(bool ensureSuccessStatusCodes, HttpMessageHandler innerHandler) : base(innerHandler)
    {
        _ensureSuccessStatusCodes = ensureSuccessStatusCodes;
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        HttpResponseMessage response;
        try
        {
            response = await base.SendAsync(request, cancellationToken);
        }
        catch (HttpRequestException e)
        {
            throw new NetworkException(request, $"{request.Method} {request.RequestUri} failed: {e.Message}", true, e);
        }
        catch (TaskCanceledException e) when (!cancellationToken.IsCancellationRequested)
        {
            throw new NetworkException(request, $"{request.Method} {request.RequestUri} timed out", true, e);
        }

        if (_ensureSuccessStatusCodes && !response.IsSuccessStatusCode)
        {
            try
            {
                response.EnsureSuccessStatusCode();
            }
            catch (HttpRequestException e)
            {
                throw new WrongResponseHttpNetworkException(response, e);
            }
        }

        return response;
    }
}
