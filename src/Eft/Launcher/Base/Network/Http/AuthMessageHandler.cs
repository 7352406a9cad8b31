using System;
using System.Net.Http;
using Eft.Launcher.Services.AuthService;

namespace Eft.Launcher.Base.Network.Http;

/// <summary>
/// The auth step of the pipeline. Declared here only so the builder compiles: its work (the access token and the
/// refresh on an auth error) belongs to the auth service, which is not written yet, so requests pass without a token.
/// </summary>
internal class AuthMessageHandler : DelegatingHandler
{
    private readonly Lazy<IAuthService> _authService;

    public AuthMessageHandler(Lazy<IAuthService> authService, HttpMessageHandler innerHandler) : base(innerHandler)
    {
        _authService = authService;
    }
}
