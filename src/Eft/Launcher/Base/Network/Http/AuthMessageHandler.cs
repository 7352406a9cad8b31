using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Eft.Launcher.Network.Http;
using Eft.Launcher.Services.AuthService;

namespace Eft.Launcher.Base.Network.Http;

/// <summary>
/// Puts the session's access token on every request not marked SkipAuth. When the answer's API code is
/// <see cref="AuthResponseCode.AuthError"/>, the token is renewed once and the request sent again; a refused renewal
/// throws (the auth service raises its authorization error first).
/// </summary>
internal class AuthMessageHandler : DelegatingHandler
{
    private readonly Lazy<IAuthService> _authService;

    public AuthMessageHandler(Lazy<IAuthService> authService, HttpMessageHandler innerHandler) : base(innerHandler)
    {
        _authService = authService;
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        if (request.IsAuthSkipped())
            return await base.SendAsync(request, cancellationToken);

        SetToken(request);
        var response = await base.SendAsync(request, cancellationToken);
        if (!(response.Content is ApiContent content) || content.Code != AuthResponseCode.AuthError)
            return response;

        response.Dispose();
        await _authService.Value.RefreshTokenAsync(cancellationToken);
        SetToken(request);
        return await base.SendAsync(request, cancellationToken);
    }

    private void SetToken(HttpRequestMessage request)
    {
        var accessToken = _authService.Value.Token?.AccessToken;
        request.Headers.Authorization = accessToken == null ? null : new AuthenticationHeaderValue("Bearer", accessToken);
    }
}
