/*
 * Keeps the sign-in session with the auth center. Each call posts a JSON body through one lazily
 * built HTTP client and unwraps the API envelope, turning any non-OK code into an
 * ApiNetworkException; the public methods rewrap that as an AuthServiceException where a
 * step-specific code applies. A sign-in saves its login in _pendingLoginOrEmail before the
 * request, so that ActivateHardware or the phone calls can send the same login if the sign-in
 * stops at device activation. A successful sign-in stores the token, clears that login and saves
 * the account to settings. RefreshTokenAsync runs one renewal at a time and skips a renewal that
 * another caller has already made.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Eft.Launcher.Network.Http;
using Eft.Launcher.Services.AuthService;
using Eft.Launcher.Services.InformationCollectionService;
using Eft.Launcher.Services.SettingsService;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PriteRix.Services.AuthService;

namespace Eft.Launcher.Base.Services.AuthService
{
    /// <summary>
    /// The session at the auth center (<see cref="ISettingsService.AuthCenterUris"/>, the next address on failure):
    /// signs in, keeps the token the auth handler puts on requests, renews it and signs out. The client is built on
    /// first use, so resolving the service (every authenticated client's handler does) needs no auth center address.
    /// </summary>
    public class AuthServiceImplementation : IAuthService
    {
        /// <summary>
        /// Built on the first RequestAsync. Lazy's default mode runs the builder chain once, even
        /// under concurrent first calls.
        /// </summary>
        private readonly Lazy<HttpClient> _http;
        private readonly ISettingsService _settingsService;
        private readonly IInformationCollectionService _informationCollectionService;
        private readonly JsonSerializer _serializer;
        private readonly ILogger _logger;
        /// <summary>
        /// One slot: only one renewal request is in flight, and the other callers wait for it.
        /// </summary>
        private readonly SemaphoreSlim _refreshLock = new SemaphoreSlim(1, 1);

        /// <summary>
        /// The login of the last sign-in attempt: a device activation or phone binding continues it.
        /// </summary>
        private string _pendingLoginOrEmail;

        /// <summary>
        /// Raised only when a renewal fails, with the same exception that is then thrown to the
        /// caller.
        /// </summary>
        public event AuthorizationErrorEventHandler OnAuthorizationError;

        /// <summary>
        /// Null when signed out or after a failed renewal. Each sign-in or renewal replaces it with
        /// a newly deserialized object, and RefreshTokenAsync compares against the value it saw
        /// before waiting.
        /// </summary>
        public JalmetraToken Token { get; private set; }

        public AuthServiceImplementation(IHttpClientBuilder httpClientBuilder, ISettingsService settingsService,
            IInformationCollectionService informationCollectionService, JsonSerializer jsonSerializer,
            CookieContainer cookieContainer, ILogger<AuthServiceImplementation> logger)
        {
            // Pipeline for the auth center: error handling, request metadata, alternate addresses,
            // logging, API envelope parsing, JSON, compression, the shared cookie container and a
            // 20 second timeout. Unlike the store client, it has no authentication step; the body
            // carries the credentials or the refresh token instead.
            _http = new Lazy<HttpClient>(() => httpClientBuilder.AddExceptionHandling(true)
                .AddRequestMetadata(false, false, false, false, true)
                .AddAcExtendedAddresses()
                .AddLogging<AuthServiceImplementation>()
                .AddApiResponses(StringTable.grq(49995), StringTable.grq(49991),
                    StringTable.grq(44454), StringTable.grq(44509), true)
                .AddJsonResponses()
                .AddCompression()
                .WithCookieContainer(cookieContainer)
                .WithTimeout(TimeSpan.FromSeconds(20))
                .Build());
            _settingsService = settingsService;
            _informationCollectionService = informationCollectionService;
            _serializer = jsonSerializer;
            _logger = logger;
        }

        public async Task LogIn(string loginOrEmail, string password, CancellationToken cancellationToken)
        {
            // Set before the request so that a HardwareActivationRequired failure leaves it in
            // place for ActivateHardware; only SignedIn clears it.
            _pendingLoginOrEmail = loginOrEmail;
            // HardwareActivationRequired becomes an AuthServiceException; any other API error
            // passes through as an ApiNetworkException.
            var data = await SignInRequestAsync(HttpPaths.AuthenticationLoginPath, new JObject
            {
                ["email"] = loginOrEmail,
                ["password"] = password,
                ["hwId"] = _informationCollectionService.GetHwIdV1()
            }, cancellationToken);
            SignedIn(data, loginOrEmail);
        }

        public async Task LogInExternal(AuthServiceType authServiceType, JObject credentials, string loginOrEmail,
            CancellationToken cancellationToken = default)
        {
            _pendingLoginOrEmail = loginOrEmail;
            // Copied so that the fields added below do not change the caller's object; they
            // overwrite any keys of the same name in the copy.
            var body = (JObject)credentials.DeepClone();
            body["provider"] = authServiceType.ToBackendProviderString();
            body["email"] = loginOrEmail;
            body["hwId"] = _informationCollectionService.GetHwIdV1();
            JToken data;
            try
            {
                data = await SignInRequestAsync(HttpPaths.AuthenticationExternalLoginPath, body, cancellationToken);
            }
            catch (ApiNetworkException e)
            {
                // Tags the network error with the store type. The activation-required case has
                // already been rewrapped by SignInRequestAsync, so it is not caught here.
                throw e.WithAuthServiceType(authServiceType);
            }

            SignedIn(data, loginOrEmail);
        }

        public async Task ActivateHardware(string code, CancellationToken cancellationToken = default)
        {
            JToken data;
            try
            {
                // Sends the login saved by the interrupted sign-in; if no sign-in was attempted,
                // the email field is null.
                data = await RequestAsync(HttpPaths.HardwareActivationPath, new JObject
                {
                    ["email"] = _pendingLoginOrEmail,
                    ["hwId"] = _informationCollectionService.GetHwIdV1(),
                    ["activateCode"] = code
                }, cancellationToken);
            }
            catch (ApiNetworkException e)
            {
                // Every API failure of this step, whatever its code, is reported as a device
                // activation error that wraps the original.
                throw new AuthServiceException(JalmetraExceptionCode.DeviceActivationError, e);
            }

            // Success completes the interrupted sign-in exactly as LogIn would.
            SignedIn(data, _pendingLoginOrEmail);
        }

        public async Task<JToken> BindPhoneAsync(string phone, CancellationToken cancellationToken = default)
        {
            try
            {
                // When no sign-in is pending (SignedIn clears it), uses the login that settings
                // saved on the last successful sign-in.
                return await RequestAsync(HttpPaths.PhoneBindingPath,
                    new JObject { ["email"] = _pendingLoginOrEmail ?? _settingsService.LoginOrEmail, ["phone"] = phone }, cancellationToken);
            }
            catch (ApiNetworkException e)
            {
                throw new AuthServiceException(JalmetraExceptionCode.PhoneBindingError, e);
            }
        }

        public async Task<JToken> VerifyPhoneAsync(string verificationCode, CancellationToken cancellationToken = default)
        {
            try
            {
                return await RequestAsync(HttpPaths.PhoneVerificationPath,
                    new JObject { ["email"] = _pendingLoginOrEmail ?? _settingsService.LoginOrEmail, ["code"] = verificationCode }, cancellationToken);
            }
            catch (ApiNetworkException e)
            {
                // As with binding, any API failure is reported under a single phone verification
                // code.
                throw new AuthServiceException(JalmetraExceptionCode.PhoneVerificationError, e);
            }
        }

        public async Task RefreshTokenAsync(CancellationToken cancellationToken)
        {
            // Read before waiting: this is the token that failed for this caller, not whatever is
            // current after the wait.
            var expiredToken = Token;
            await _refreshLock.WaitAsync(cancellationToken);
            try
            {
                // Another request renewed it while this one waited.
                if (Token != null && Token != expiredToken)
                    return;

                // Stays null when signed out or when the request fails; both cases end the session
                // below.
                JToken data = null;
                try
                {
                    // Signed out: there is no session to renew.
                    if (expiredToken != null)
                        data = await RequestAsync(HttpPaths.AuthenticationRefreshPath, new JObject
                        {
                            ["refreshToken"] = expiredToken.RefreshToken,
                            ["hwId"] = _informationCollectionService.GetHwIdV1()
                        }, cancellationToken);
                }
                catch (ApiNetworkException e)
                {
                    // Only API failures are swallowed here. Cancellation and other exceptions
                    // propagate with the token unchanged, and the finally block still releases the
                    // lock.
                    _logger.LogWarning(e, "The session could not be renewed");
                }

                if (data == null)
                {
                    // Clearing the token means later refreshes also take this branch, because
                    // expiredToken will be null. Subscribers are notified before the caller
                    // receives the same exception.
                    Token = null;
                    var exception = new AuthServiceTokenExpiredException();
                    OnAuthorizationError?.Invoke(exception);
                    throw exception;
                }

                // A new token object, so callers still waiting on the lock see that it differs
                // from their expired one and return at once.
                Token = data.ToObject<JalmetraToken>(_serializer);
            }
            finally
            {
                // A cancelled WaitAsync throws before the try block, so it never releases a slot
                // it did not take.
                _refreshLock.Release();
            }
        }

        public async Task LogOut()
        {
            // Local state is cleared and saved before the network call, so the user is signed out
            // even if that call fails or times out.
            var token = Token;
            Token = null;
            _settingsService.Account = null;
            _settingsService.Save();
            // Nothing to revoke when already signed out.
            if (token == null)
                return;

            try
            {
                await RequestAsync(HttpPaths.AuthenticationLogoutPath,
                    new JObject { ["refreshToken"] = token.RefreshToken }, CancellationToken.None);
            }
            catch (Exception e)
            {
                // Signed out here either way; the auth center lets the token expire.
                _logger.LogWarning(e, "The auth center was not told about the sign-out");
            }
        }

        /// <summary>
        /// A sign-in the auth center refuses for an unknown device asks for the activation code.
        /// </summary>
        private async Task<JToken> SignInRequestAsync(string path, JObject body, CancellationToken cancellationToken)
        {
            try
            {
                return await RequestAsync(path, body, cancellationToken);
            }
            catch (ApiNetworkException e) when (e.ApiCode == (int)JalmetraExceptionCode.HardwareActivationRequired)
            {
                // Only this code is rewrapped. Any other API error keeps its ApiNetworkException
                // type, which is what LogInExternal catches in order to tag it.
                throw new AuthServiceException(JalmetraExceptionCode.HardwareActivationRequired, e);
            }
        }

        private void SignedIn(JToken data, string loginOrEmail)
        {
            // Token and account are read from the same response data. If the data has no account,
            // the saved account is cleared to null.
            Token = data.ToObject<JalmetraToken>(_serializer);
            // Ends the activation and phone flow; from then on the phone calls use the login saved
            // to settings on the next line.
            _pendingLoginOrEmail = null;
            _settingsService.LoginOrEmail = loginOrEmail;
            _settingsService.Account = data["account"]?.ToObject<Account>(_serializer);
            _settingsService.Save();
        }

        private async Task<JToken> RequestAsync(string path, JObject body, CancellationToken cancellationToken)
        {
            var http = _http.Value;
            using (var request = new HttpRequestMessage(HttpMethod.Post, path) { Content = new JsonContent(body) }
                       .WithHttpClient(http).WithCancellationToken(cancellationToken))
            using (var response = await http.SendAsync(request, cancellationToken))
            using (var content = response.GetApiContent())
            {
                // The HTTP exchange can succeed while the envelope carries an error code. Such a
                // response becomes an ApiNetworkException with the server's code, message, data
                // and arguments.
                if (content.Code != AuthResponseCode.OK)
                    throw new ApiNetworkException(response, content.Code, content.Message, content.Data, content.Args);
                // Only the envelope's data part is returned to the caller.
                return content.Data;
            }
        }
    }
}
