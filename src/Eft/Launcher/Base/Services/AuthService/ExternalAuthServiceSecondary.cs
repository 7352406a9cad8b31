using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Eft.Launcher.Network.Http;
using Eft.Launcher.Services.AuthService;
using Eft.Launcher.Services.SettingsService;
using Jalmetra.Steam.Sdk;
using Newtonsoft.Json.Linq;

namespace Eft.Launcher.Base.Services.AuthService
{
    /// <summary>
    /// Sign-in through the Steam client (<see cref="SteamArgs"/>): the auth center checks the client's session ticket,
    /// which also stands for the user's ownership (the backend asks the store). The client is asked on sign-in only.
    /// </summary>
    public class ExternalAuthServiceSecondary : ExternalAuthServiceBase
    {
        private readonly ISteamSdk _steamSdk;

        public override AuthServiceType AuthServiceType => AuthServiceType.Steam;

        public ExternalAuthServiceSecondary(ISteamSdk steamSdk, IAuthService authService,
            ISettingsService settingsService, IHttpClientBuilder httpClientBuilder, CookieContainer cookieContainer)
            : base(authService, settingsService, httpClientBuilder, cookieContainer)
        {
            _steamSdk = steamSdk;
        }

        protected override Task<(JObject Credentials, string LoginOrEmail)> GetStoreCredentialsAsync(CancellationToken cancellationToken)
        {
            var ticket = GetTicket();
            return Task.FromResult((new JObject { ["ticket"] = ticket }, (string)null));
        }

        public override Task<string> GetOwnershipOffersAsync(CancellationToken cancellationToken = default)
        {
            return Task.FromResult(GetTicket());
        }

        private string GetTicket()
        {
            return _steamSdk.GetAuthSessionTicket()
                   ?? throw new AuthServiceException(JalmetraExceptionCode.ErrorWhileLoggingIn, "Steam");
        }
    }
}
