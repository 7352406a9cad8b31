// A stand-in for the auth center: accounts a test (or the start option --account) adds, sign-in that checks the password and the device (a new device
// of an account that asks for it gets the activation-required code and an activation code, kept here as the mail the
// user would receive), access tokens that expire after TokenLifetime, refresh, sign-out, phone binding with a
// verification code, store sign-in (the store's token is taken as it comes), account linking and the store's
// ownership token, whose items are granted only when the token says they are owned.
// Routes registered before this hook (launcher backend, game backend, site) answer the auth error code, in their own
// area's envelope, to a request whose bearer token is not live; a request without a token passes, as other areas' tests call them signed out.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace StandIn;

public partial class StandInServer
{
    public const int AuthErrorCode = 301002;
    public const int WrongCredentialsCode = 206001;
    public const int WrongActivationCode = 206002;
    public const int WrongPhoneCode = 206003;
    public const int HardwareActivationRequiredCode = 106013;

    private readonly object _authLock = new object();
    private readonly Dictionary<string, AuthAccount> _accounts = new Dictionary<string, AuthAccount>();
    private readonly Dictionary<string, (string Login, DateTime Expires)> _accessTokens = new Dictionary<string, (string, DateTime)>();
    private readonly Dictionary<string, string> _refreshTokens = new Dictionary<string, string>();
    private long _lastAccountId;

    /// <summary>How long an access token lives.</summary>
    public TimeSpan TokenLifetime { get; set; } = TimeSpan.FromHours(1);

    /// <summary>Store sign-ins and purchase synchronisations received (provider, login or account, body).</summary>
    public List<JToken> StoreRequests { get; } = new List<JToken>();

    private sealed class AuthAccount
    {
        public long Id;
        public string Password;
        public bool NewDevicesNeedActivation;
        public HashSet<string> Devices = new HashSet<string>();
        public Dictionary<string, string> PendingActivations = new Dictionary<string, string>();
        public string Phone, PhoneCode;
        public HashSet<string> LinkedStoreAccounts = new HashSet<string>();
        public HashSet<string> OwnedItems = new HashSet<string>();
    }

    /// <summary>Adds an account; returns its id.</summary>
    public long AddAccount(string login, string password, bool newDevicesNeedActivation = false)
    {
        lock (_authLock)
        {
            var account = new AuthAccount { Id = ++_lastAccountId, Password = password, NewDevicesNeedActivation = newDevicesNeedActivation };
            _accounts[login] = account;
            return account.Id;
        }
    }

    /// <summary>The activation code the auth center "mailed" for the login's last new device, or null.</summary>
    public string DeviceActivationCode(string login)
    {
        lock (_authLock) return _accounts.TryGetValue(login, out var a) ? a.PendingActivations.Values.LastOrDefault() : null;
    }

    /// <summary>The code "sent" to the phone being bound, or null.</summary>
    public string PhoneVerificationCode(string login)
    {
        lock (_authLock) return _accounts.TryGetValue(login, out var a) ? a.PhoneCode : null;
    }

    /// <summary>Lets every access token run out now (refresh tokens stay valid).</summary>
    public void ExpireAccessTokens()
    {
        lock (_authLock)
            foreach (var token in _accessTokens.Keys.ToList())
                _accessTokens[token] = (_accessTokens[token].Login, DateTime.MinValue);
    }

    /// <summary>Ends every session: access and refresh tokens are no longer accepted.</summary>
    public void RevokeSessions()
    {
        lock (_authLock)
        {
            _accessTokens.Clear();
            _refreshTokens.Clear();
        }
    }

    /// <summary>The login a live access token belongs to, or null.</summary>
    public string TokenOwner(string accessToken)
    {
        lock (_authLock)
            return accessToken != null && _accessTokens.TryGetValue(accessToken, out var t) && t.Expires > DateTime.UtcNow ? t.Login : null;
    }

    partial void RegisterAuth()
    {
        // The site's routes (and the logs address beside them) answer in the site's envelope.
        var sitePaths = new[] { BugReportPath, SystemInfoPath, LicensePath, FeedbackFormPath, SiteResourcesPath + "*", LogsPath + "*" };
        lock (_routes)
        {
            foreach (var route in _routes.ToList())
            {
                var site = sitePaths.Contains(route.Key.Substring(route.Key.IndexOf(' ') + 1));
                _routes[route.Key] = ctx => BearerToken(ctx) is string token && TokenOwner(token) == null
                    ? site ? WriteSiteAsync(ctx, null, AuthErrorCode, "The token is not valid") : WriteBackendAsync(ctx, null, AuthErrorCode, "The token is not valid")
                    : route.Value(ctx);
            }
        }

        MapAuth("/launcher/login", (body, _) =>
        {
            var login = (string)body["email"];
            if (!_accounts.TryGetValue(login ?? "", out var account) || account.Password != (string)body["password"])
                return Refuse(WrongCredentialsCode, "Wrong login or password");
            return SignIn(login, account, (string)body["hwId"]);
        });
        MapAuth("/launcher/login/external", (body, _) =>
        {
            StoreRequests.Add(body);
            var storeToken = (string)body["connectToken"] ?? (string)body["ticket"];
            if (string.IsNullOrEmpty(storeToken))
                return Refuse(WrongCredentialsCode, "No store credentials");
            // A store account is named by its id; a Steam ticket (stand-in) starts with the user's id.
            var login = (string)body["provider"] + ":" + ((string)body["accountId"] ?? storeToken.Substring(0, Math.Min(16, storeToken.Length)));
            if (!_accounts.TryGetValue(login, out var account))
                _accounts[login] = account = new AuthAccount { Id = ++_lastAccountId };
            return SignIn(login, account, (string)body["hwId"]);
        });
        MapAuth("/launcher/hardware/activate", (body, _) =>
        {
            var login = PendingLogin(body);
            var hwId = (string)body["hwId"] ?? "";
            if (login == null || !_accounts[login].PendingActivations.TryGetValue(hwId, out var code) || code != (string)body["activateCode"])
                return Refuse(WrongActivationCode, "Wrong activation code");
            var account = _accounts[login];
            account.PendingActivations.Remove(hwId);
            account.Devices.Add(hwId);
            return IssueTokens(login, account);
        });
        MapAuth("/launcher/token/refresh", (body, _) =>
        {
            var refreshToken = (string)body["refreshToken"] ?? "";
            if (!_refreshTokens.TryGetValue(refreshToken, out var login))
                return Refuse(AuthErrorCode, "The session has ended");
            _refreshTokens.Remove(refreshToken);
            return IssueTokens(login, _accounts[login]);
        });
        MapAuth("/launcher/logout", (body, _) =>
        {
            var refreshToken = (string)body["refreshToken"] ?? "";
            if (_refreshTokens.TryGetValue(refreshToken, out var login))
            {
                _refreshTokens.Remove(refreshToken);
                foreach (var token in _accessTokens.Where(t => t.Value.Login == login).Select(t => t.Key).ToList())
                    _accessTokens.Remove(token);
            }
            return (0, null, null);
        });
        MapAuth("/launcher/phone/bind", (body, _) =>
        {
            if (!_accounts.TryGetValue((string)body["email"] ?? "", out var account))
                return Refuse(WrongCredentialsCode, "Unknown account");
            account.Phone = (string)body["phone"];
            account.PhoneCode = new Random().Next(100000, 1000000).ToString();
            Console.WriteLine($"Phone code for {body["email"]}: {account.PhoneCode}");
            return (0, null, new JObject { ["codeExpire"] = DateTime.UtcNow.AddMinutes(5).ToString("o") });
        });
        MapAuth("/launcher/phone/verify", (body, _) =>
        {
            if (!_accounts.TryGetValue((string)body["email"] ?? "", out var account) || account.PhoneCode == null || account.PhoneCode != (string)body["code"])
                return Refuse(WrongPhoneCode, "Wrong verification code");
            account.PhoneCode = null;
            return (0, null, new JObject { ["phone"] = account.Phone });
        });
        MapAuth("/launcher/account/link", (body, login) =>
        {
            if (login == null)
                return Refuse(AuthErrorCode, "The token is not valid");
            StoreRequests.Add(body);
            var storeAccount = (string)body["provider"] + ":" + (string)body["accountId"];
            if (_accounts.Values.Any(a => a.LinkedStoreAccounts.Contains(storeAccount)) && body.Value<bool?>("force") != true)
                return Refuse(WrongCredentialsCode, "The store account is linked to another account");
            foreach (var other in _accounts.Values)
                other.LinkedStoreAccounts.Remove(storeAccount);
            _accounts[login].LinkedStoreAccounts.Add(storeAccount);
            return (0, null, null);
        });
        MapAuth("/launcher/purchases/sync", (body, login) =>
        {
            if (login == null)
                return Refuse(AuthErrorCode, "The token is not valid");
            StoreRequests.Add(body);
            // The store's token is a JWT whose payload lists the items and whether the user owns them.
            var parts = ((string)body["ownershipToken"] ?? "").Split('.');
            var payload = parts.Length < 2 ? null : JObject.Parse(Encoding.UTF8.GetString(Base64Url(parts[1])));
            var owned = payload?["items"]?.Where(i => i.Value<bool>("owned")).Select(i => (string)i["id"]).ToList() ?? new List<string>();
            var granted = owned.Count(item => _accounts[login].OwnedItems.Add(item));
            return (0, null, new JValue(granted));
        });
    }

    private static (int, string, JToken) Refuse(int code, string message) => (code, message, null);

    /// <summary>An auth center call: the body as JSON and the login of the request's live token (or null).</summary>
    private void MapAuth(string path, Func<JObject, string, (int Code, string Message, JToken Data)> handler)
    {
        Map("POST", path, async ctx =>
        {
            var body = await ReadJsonAsync(ctx) as JObject ?? new JObject();
            var login = TokenOwner(BearerToken(ctx));
            (int Code, string Message, JToken Data) answer;
            lock (_authLock) answer = handler(body, login);
            await WriteBackendAsync(ctx, answer.Data, answer.Code, answer.Message);
        });
    }

    private (int, string, JToken) SignIn(string login, AuthAccount account, string hwId)
    {
        hwId ??= "";
        if (account.NewDevicesNeedActivation && !account.Devices.Contains(hwId))
        {
            account.PendingActivations[hwId] = new Random().Next(100000, 1000000).ToString();
            Console.WriteLine($"Activation code for {login}: {account.PendingActivations[hwId]}");
            return Refuse(HardwareActivationRequiredCode, "The device must be activated");
        }
        account.Devices.Add(hwId);
        return IssueTokens(login, account);
    }

    private string PendingLogin(JObject body)
    {
        var email = (string)body["email"] ?? "";
        return _accounts.TryGetValue(email, out var account) && account.PendingActivations.ContainsKey((string)body["hwId"] ?? "") ? email : null;
    }

    private (int, string, JToken) IssueTokens(string login, AuthAccount account)
    {
        var accessToken = Guid.NewGuid().ToString("N");
        var refreshToken = Guid.NewGuid().ToString("N");
        _accessTokens[accessToken] = (login, DateTime.UtcNow + TokenLifetime);
        _refreshTokens[refreshToken] = login;
        return (0, null, new JObject
        {
            ["accessToken"] = accessToken,
            ["expiresIn"] = (int)TokenLifetime.TotalSeconds,
            ["refreshToken"] = refreshToken,
            ["account"] = new JObject { ["id"] = account.Id },
        });
    }

    private static string BearerToken(HttpListenerContext ctx)
    {
        var header = ctx.Request.Headers["Authorization"];
        return header != null && header.StartsWith("Bearer ", StringComparison.Ordinal) ? header.Substring(7) : null;
    }

    private static byte[] Base64Url(string text)
    {
        var s = text.Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '='));
    }
}
