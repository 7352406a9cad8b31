/*
 * Builds the credentials for a store SDK sign-in. One SDK session per instance, started from the
 * exchange code in EgsArgs, provides the account id, the account's id token and a product-user id
 * token. SignInAsync caches that session in _authData, so GetStoreCredentialsAsync and
 * GetOwnershipOffersAsync reuse it. GetPlatformAsync resolves the SDK from the service provider
 * and initializes it on every call.
 */
using System;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Eft.Launcher.Network.Http;
using Eft.Launcher.Services.AuthService;
using Eft.Launcher.Services.SettingsService;
using Jalmetra.Egs.Sdk;
using Jalmetra.Egs.Sdk.Auth;
using Jalmetra.Egs.Sdk.Platform;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Newtonsoft.Json.Linq;

namespace Eft.Launcher.Base.Services.AuthService
{
    /// <summary>
    /// Sign-in through the store SDK (the launcher started by the store, <see cref="EgsArgs"/>): the account signs in
    /// with the exchange code of the command line, its id token signs in the product user (created on the first
    /// sign-in), and both tokens go to the auth center. The SDK is resolved and started on the first sign-in only.
    /// </summary>
    public class ExternalAuthServicePrimary : ExternalAuthServiceBase
    {
        /// <summary>
        /// The SDK is resolved from here rather than injected, so it is created only when a sign-in
        /// or an ownership query runs.
        /// </summary>
        private readonly IServiceProvider _serviceProvider;
        /// <summary>
        /// Null until the first successful SignInAsync and never cleared afterwards.
        /// </summary>
        private EgsSdkAuthData _authData;

        public override AuthServiceType AuthServiceType => AuthServiceType.EpicGameStore;

        public ExternalAuthServicePrimary(IServiceProvider serviceProvider, IAuthService authService,
            ISettingsService settingsService, IHttpClientBuilder httpClientBuilder, CookieContainer cookieContainer)
            : base(authService, settingsService, httpClientBuilder, cookieContainer)
        {
            _serviceProvider = serviceProvider;
        }

        protected override async Task<(JObject Credentials, string LoginOrEmail)> GetStoreCredentialsAsync(CancellationToken cancellationToken)
        {
            var authData = await SignInAsync(cancellationToken);
            // accountId falls back to the local user id when the login reports no selected
            // account.
            var credentials = new JObject
            {
                ["accountId"] = authData.SelectedAccountId ?? authData.LocalUserId,
                ["authToken"] = authData.AuthToken,
                ["connectToken"] = authData.ConnectToken
            };
            // Display name: the username from the command line first, then the same ids used for
            // accountId.
            return (credentials, EgsArgs.EpicUsername ?? authData.SelectedAccountId ?? authData.LocalUserId);
        }

        public override async Task<string> GetOwnershipOffersAsync(CancellationToken cancellationToken = default)
        {
            var authData = await SignInAsync(cancellationToken);
            var platform = await GetPlatformAsync();
            var offers = await platform.Ecom.QueryOffersAsync(authData.LocalUserId, cancellationToken);
            // Ownership is queried for the distinct item ids of all offers; for example, offers
            // with items [a, b] and [b] query [a, b].
            var items = offers.SelectMany(o => o.Items).Select(i => i.Id).Distinct().ToList();
            return await platform.Ecom.QueryOwnershipTokenAsync(authData.LocalUserId, items, cancellationToken);
        }

        /// <summary>
        /// The exchange code is good for one sign-in, so the store session is kept for the later calls.
        /// </summary>
        private async Task<EgsSdkAuthData> SignInAsync(CancellationToken cancellationToken)
        {
            if (_authData != null)
                return _authData;

            var platform = await GetPlatformAsync();
            // No id is given and the exchange code is the secret, with the basic profile scope.
            var loginInfo = await platform.Auth.LoginAsync(null, EgsArgs.AuthPassword, LoginCredentialType.ExchangeCode,
                AuthScopeFlags.BasicProfile, cancellationToken);
            var authData = new EgsSdkAuthData
            {
                LocalUserId = loginInfo.LocalUserId,
                SelectedAccountId = loginInfo.SelectedAccountId
            };
            // The account's id token is sent as authToken and also signs in the product user
            // below.
            authData.AuthToken = await platform.Auth.CopyIdTokenAsync(loginInfo.LocalUserId, cancellationToken);

            string productUserId;
            try
            {
                productUserId = (await platform.Connect.LoginAsync(authData.AuthToken, ExternalCredentialType.EpicIdToken,
                    cancellationToken)).LocalUserId;
            }
            catch (EgsSdkException e) when (e.ContinuanceToken != null)
            {
                // A product user that does not exist yet fails with a continuance token, which is
                // used here to create the user; other SDK failures propagate.
                productUserId = await platform.Connect.CreateUserAsync(e.ContinuanceToken, cancellationToken);
            }

            authData.ConnectToken = await platform.Connect.CopyIdTokenAsync(productUserId, cancellationToken);
            // Cached only after every step has succeeded, so a failed attempt is retried in full
            // on the next call.
            return _authData = authData;
        }

        private async Task<IEgsPlatform> GetPlatformAsync()
        {
            // Initializes the SDK on each call and picks the platform of the first configured
            // product, so the options need at least one platform.
            var sdk = _serviceProvider.GetRequiredService<IEgsSdk>();
            await sdk.InitializeAsync();
            var options = _serviceProvider.GetRequiredService<IOptions<EgsSdkOptions>>().Value;
            return sdk[options.Platforms.First().ProductName];
        }
    }
}
