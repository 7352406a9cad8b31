/*
 * Shared flow for store sign-ins. A subclass supplies the store credentials; LoginAsync passes
 * them to IAuthService.LogInExternal and raises OnLogIn. Activation and phone steps are forwarded
 * to the same IAuthService, so they reuse its pending login. Linking and purchase synchronisation
 * use this class's own lazily built client, which adds the authentication step and stamps every
 * body with the store's provider name. Store credentials are fetched again for each sign-in and
 * each link.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Eft.Launcher.Network.Http;
using Eft.Launcher.Services.AuthService;
using Eft.Launcher.Services.SettingsService;
using Newtonsoft.Json.Linq;

namespace Eft.Launcher.Base.Services.AuthService
{
    /// <summary>
    /// Sign-in with a store account: the store gives the credentials, the auth center turns them into the session
    /// <see cref="IAuthService"/> keeps. Device activation and phone binding continue that session's sign-in. Linking
    /// and the purchase synchronisation are calls of the signed-in user. Nothing here touches the store's native
    /// library before a sign-in is asked for.
    /// </summary>
    public abstract class ExternalAuthServiceBase : IExternalAuthService
    {
        private readonly IAuthService _authService;
        private readonly ISettingsService _settingsService;
        /// <summary>
        /// Built on first use. Unlike the auth service's client, it adds the authentication step
        /// and sets no timeout of its own.
        /// </summary>
        private readonly Lazy<HttpClient> _http;

        /// <summary>
        /// Raised after a sign-in completes, either directly or through device activation; it is
        /// not raised when the sign-in fails or stops for activation.
        /// </summary>
        public event Action OnLogIn;

        public abstract AuthServiceType AuthServiceType { get; }

        /// <summary>
        /// Set before the auth center answers, so it holds the store name even when that sign-in
        /// fails. The Steam subclass supplies null here.
        /// </summary>
        public string LoginOrEmail { get; private set; }

        protected ExternalAuthServiceBase(IAuthService authService, ISettingsService settingsService,
            IHttpClientBuilder httpClientBuilder, CookieContainer cookieContainer)
        {
            _authService = authService;
            _settingsService = settingsService;
            _http = new Lazy<HttpClient>(() => httpClientBuilder.AddExceptionHandling(true)
                .AddRequestMetadata(false, false, false, false, true)
                .AddAuthentication()
                .AddAcExtendedAddresses()
                .AddApiResponses(StringTable.grq(49995), StringTable.grq(49991),
                    StringTable.grq(44454), StringTable.grq(44509), true)
                .AddJsonResponses()
                .AddCompression()
                .WithCookieContainer(cookieContainer)
                .Build());
        }

        /// <summary>
        /// Signs in at the store: the credentials the auth center checks (with the store's "accountId") and the
        /// name the user is shown.
        /// </summary>
        protected abstract Task<(JObject Credentials, string LoginOrEmail)> GetStoreCredentialsAsync(CancellationToken cancellationToken);

        public abstract Task<string> GetOwnershipOffersAsync(CancellationToken cancellationToken = default);

        public async Task LoginAsync(CancellationToken cancellationToken = default)
        {
            // Exceptions from the store sign-in or from the auth center propagate, and OnLogIn is
            // then not raised.
            var (credentials, loginOrEmail) = await GetStoreCredentialsAsync(cancellationToken);
            LoginOrEmail = loginOrEmail;
            await _authService.LogInExternal(AuthServiceType, credentials, loginOrEmail, cancellationToken);
            OnLogIn?.Invoke();
        }

        public async Task ActivateHardware(string code, CancellationToken cancellationToken = default)
        {
            // Continues the login that LogInExternal saved; success here counts as the sign-in
            // completing.
            await _authService.ActivateHardware(code, cancellationToken);
            OnLogIn?.Invoke();
        }

        public Task<JToken> BindPhoneAsync(string phone, CancellationToken cancellationToken = default)
        {
            return _authService.BindPhoneAsync(phone, cancellationToken);
        }

        public Task<JToken> VerifyPhoneAsync(string verificationCode, CancellationToken cancellationToken = default)
        {
            return _authService.VerifyPhoneAsync(verificationCode, cancellationToken);
        }

        public async Task LinkAccountsAsync(bool force, CancellationToken cancellationToken = default)
        {
            // Fetches the store credentials again; only the credentials are sent and the display
            // name is discarded.
            var (credentials, _) = await GetStoreCredentialsAsync(cancellationToken);
            // Copied so that the subclass's credentials object does not gain the force flag.
            var body = (JObject)credentials.DeepClone();
            body["force"] = force;
            await RequestAsync(HttpPaths.AccountLinkPath, body, cancellationToken);
        }

        public async Task<int> SendOwnershipOffersAsync(string userOwnershipToken, CancellationToken cancellationToken = default)
        {
            var data = await RequestAsync(HttpPaths.PurchasesSynchronizationPath,
                new JObject { ["ownershipToken"] = userOwnershipToken }, cancellationToken);
            // The response data must be a single value convertible to int.
            return data.Value<int>();
        }

        public Uri CreateOauthLinkingUri()
        {
            // Always built on the first auth center address, with no failover; an empty address
            // list throws here. The provider name is added as a query parameter.
            return new Uri(_settingsService.AuthCenterUris[0],
                HttpPaths.AccountOauthLinkPath + "?provider=" + AuthServiceType.ToBackendProviderString());
        }

        private async Task<JToken> RequestAsync(string path, JObject body, CancellationToken cancellationToken)
        {
            // Writes provider into the body it is given. Every caller here passes a fresh or
            // copied object.
            body["provider"] = AuthServiceType.ToBackendProviderString();
            var http = _http.Value;
            using (var request = new HttpRequestMessage(HttpMethod.Post, path) { Content = new JsonContent(body) }
                       .WithHttpClient(http).WithCancellationToken(cancellationToken))
            using (var response = await http.SendAsync(request, cancellationToken))
            using (var content = response.GetApiContent())
            {
                // Errors are tagged with the store type on every request here; the auth service
                // tags them only in LogInExternal.
                if (content.Code != AuthResponseCode.OK)
                    throw new ApiNetworkException(response, content.Code, content.Message, content.Data, content.Args)
                        .WithAuthServiceType(AuthServiceType);
                return content.Data;
            }
        }
    }
}
