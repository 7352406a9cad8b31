/*
 * Wraps an inner HTTP handler so that optional asynchronous callbacks see each outgoing request
 * before it is sent and each response after it returns, then passes the response back unchanged.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Eft.Launcher.Network.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

/// <summary>
/// Delegating handler that triggers callbacks on every request and response.
/// </summary>
internal class CallbackMessageHandler : DelegatingHandler {
    private readonly Func<HttpRequestMessage, Task> _onRequest;
    private readonly Func<HttpResponseMessage, Task> _onResponse;

    public CallbackMessageHandler(Func<HttpRequestMessage, Task> onRequest, Func<HttpResponseMessage, Task> onResponse, HttpMessageHandler innerHandler) : base(innerHandler) {
        _onRequest = onRequest;
        _onResponse = onResponse;
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) {
        // The request callback is awaited before sending, so it can still alter the request; a
        // null callback is skipped.
        if(_onRequest != null)
            await _onRequest(request);
        var response = await base.SendAsync(request, cancellationToken);
        // If this callback throws, the caller gets the exception instead of the response.
        if(_onResponse != null)
            await _onResponse(response);

        return response;

    }
}
