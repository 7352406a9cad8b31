/*
 * Sends launcher backend API calls through one configured HttpClient, and each public method wraps
 * a typed request in the logger's exception handling with a message from the string table. Request
 * reads the API envelope from the response, throws ApiNetworkException when its code is nonzero
 * and otherwise returns the payload, which Request<T> converts to the wanted type. Several getters
 * catch API code 300, log a deprecation warning and return null or an empty collection instead of
 * throwing. Calls to paths listed in ApiPathsWithProgress raise OnBusyStateChanged before and
 * after, so subscribers can show progress.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

using Eft.Launcher;
using Eft.Launcher.Base.Network.Http;
using Eft.Launcher.Network.Http;
using Eft.Launcher.Services.BackendService;
using Eft.Launcher.Services.SettingsService;

using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using PackageInfo = PriteRix.Services.BackendService.LauncherPackageInfo;

internal partial class LauncherBackendService : ILauncherBackendService
{
    #region Implementation of ILauncherBackendService

    /// <summary>
    /// Raised by Request with true before and false after each call whose URI starts with a path in
    /// ApiPathsWithProgress; the false raise runs even when the call throws.
    /// </summary>
    public event BusyStateChangedEventHandler OnBusyStateChanged;

    #endregion

    /// <summary>
    /// Matched as prefixes with StartsWith, so a URI with an added query string still counts.
    /// </summary>
    private static readonly string[] ApiPathsWithProgress = new[]
        {
            HttpPaths.AuthenticationLoginPath,
            HttpPaths.AuthenticationRegisterPath,
            HttpPaths.DeprecatedHardwareSetupEvents,
            HttpPaths.LauncherAnalytics
        };

    /// <summary>
    /// Built once in the constructor and used by every request, so its handler pipeline applies to
    /// all calls.
    /// </summary>
    private readonly HttpClient _http;
    private readonly ILogger     _logger;
    private readonly JsonSerializer _serializer;

    public LauncherBackendService(IHttpClientBuilder httpClientBuilder,
        ISettingsService settingsService,
        ILogger<LauncherBackendService> logger,
        JsonSerializer jsonSerializer,
        CookieContainer cookieContainer)
    {
        // The cookie container comes from the caller rather than being created here, and the
        // 20-second timeout applies to every request sent through this client.
        _http = httpClientBuilder.AddExceptionHandling(true)
            .AddRequestMetadata(false, false, false, false, true)
            .AddAuthentication()
            .AddBackendExtendedAddresses()
            .AddLogging<LauncherBackendService>()
            .AddApiResponses(StringTable.grq(49995), StringTable.grq(49991),
                StringTable.grq(44454), StringTable.grq(44509), true)
            .AddJsonResponses()
            .AddCompression()
            .WithCookieContainer(cookieContainer)
            .WithTimeout(TimeSpan.FromSeconds(20))
            .Build();

        _logger = logger;
        _serializer = jsonSerializer;
    }

    #region Implementation of ILauncherBackendService

    /// <inheritdoc />
    public async Task<PackageInfo> GetLauncherPackage()
    {
        try
        {
            return await _logger.WithExceptionsHandling(StringTable.grq(52932),
                () => Request<PackageInfo>(HttpMethod.Get, HttpPaths.LauncherPackageInfoPath));
        }
        catch (ApiNetworkException e) when (e.ApiCode == 300)
        {
            _logger.LogWarning("The launcher's version is deprecated and a new version is available");
            return null;
        }
    }

    /// <inheritdoc />
    public async Task<GamePackageInfo> GetGamePackage(string gameName, string branchName, JalmetraVersion version = default(JalmetraVersion))
    {
        try
        {
            // With the default version the URI is the game path plus "?branch=" and the branch
            // name; with a version v, "&type=" and v's string form are appended after that.
            var typeStr = version == default(JalmetraVersion) ? string.Empty : $"&type={version}";
            return await _logger.WithExceptionsHandling(StringTable.grq(52770),
                () => Request<GamePackageInfo>(HttpMethod.Get, string.Concat(HttpPaths.GetGamePackageInfoPathForGame(gameName), "?branch=", branchName, typeStr)));
        }
        catch (ApiNetworkException e) when (e.ApiCode == 300)
        {
            // Only the log text differs; both cases return null, which callers also get when the
            // payload itself is null, since Request<T> returns default then.
            if (version == default(JalmetraVersion))
            {
                _logger.LogWarning("The game version is deprecated and a new version is available");
            }
            else
            {
                _logger.LogWarning("The game version {version} is deprecated and a new version is available", version);
            }

            return null;
        }
    }

    /// <inheritdoc />
    public async Task<IReadOnlyCollection<GameUpdateInfo>> GetGameUpdates(string gameName, string branchName)
    {
        try
        {
            // A null payload becomes an empty list, so this method returns a collection rather
            // than null when the call succeeds.
            return await _logger.WithExceptionsHandling(StringTable.grq(52913),
                       () => Request<List<GameUpdateInfo>>(HttpMethod.Get, string.Concat(HttpPaths.GetGamePackageDeltaInfoPathForGame(gameName), "?branch=", branchName)))
                   ?? new List<GameUpdateInfo>();
        }
        catch (ApiNetworkException e) when (e.ApiCode == 300)
        {
            _logger.LogWarning("The game's version is deprecated and a launcher update is required");
            // On code 300 an empty array is returned, matching the empty-list result for a null
            // payload.
            return new GameUpdateInfo[0];
        }
    }

    /// <inheritdoc />
    public async Task<LauncherDistribResponseData> GetLauncherDistrib(CancellationToken cancellationToken)
    {
        try
        {
            // Uses POST with skipAuth set, and the caller's token reaches both the request message
            // and SendAsync, so cancellation can stop the call.
            return await _logger.WithExceptionsHandling(StringTable.grq(52932),
                () => Request<LauncherDistribResponseData>(HttpMethod.Post, HttpPaths.LauncherDistribInfo, skipAuth: true, cancellationToken: cancellationToken));
        }
        catch (ApiNetworkException e) when (e.ApiCode == 300)
        {
            _logger.LogWarning("The launcher's version is deprecated and a new version is available");
            return null;
        }
    }

    /// <inheritdoc />
    public Task<LauncherConfiguration> GetLauncherConfiguration()
    {
        // No code-300 catch here, so an ApiNetworkException goes to the caller unless
        // WithExceptionsHandling deals with it.
        return _logger.WithExceptionsHandling(StringTable.grq(49434),
            () => Request<LauncherConfiguration>(HttpMethod.Get, HttpPaths.LauncherConfiguration));
    }

    /// <inheritdoc />
    public Task SendAnalytics(JContainer json)
    {
        // The analytics path is in ApiPathsWithProgress, so this call toggles the busy state; any
        // response data is dropped.
        return _logger.WithExceptionsHandling(StringTable.grq(49412),
            () => Request(HttpMethod.Post, HttpPaths.LauncherAnalytics, new JsonContent(json)));
    }

    /// <inheritdoc />
    public Task<UserProfile> GetUserProfile()
    {
        // The user's games and branches; the settings apply them (ISettingsService.ApplyGames).
        return _logger.WithExceptionsHandling("Failed to get the user profile",
            () => Request<UserProfile>(HttpMethod.Post, HttpPaths.UserProfile));
    }

    #endregion

    #region Private Methods

    /// <summary>
    /// A null payload yields default(T), null for reference types, without calling ConvertData.
    /// </summary>
    private async Task<T> Request<T>(HttpMethod httpMethod, string requestUri, HttpContent content = null, bool skipAuth = false, CancellationToken cancellationToken = default(CancellationToken))
    {
        var token = await Request(httpMethod, requestUri, content, skipAuth, cancellationToken);
        return token == null ? default(T) : ConvertData<T>(token);
    }


    private async Task<JToken> Request(HttpMethod httpMethod, string requestUri, HttpContent content = null,
        bool skipAuth = false, CancellationToken cancellationToken = default(CancellationToken))
    {
        // Decided once from the request URI before sending; for example, a login path followed by
        // a query string still matches the login prefix.
        var displayProgress = ApiPathsWithProgress.Any(r => requestUri.StartsWith(r));
        try
        {
            if (displayProgress) OnBusyStateChanged?.Invoke(isBusy: true);
            using (var message = new HttpRequestMessage(httpMethod, requestUri)
            {
                Content = content
            }
                .SkipAuth(skipAuth).WithHttpClient(_http).WithCancellationToken(cancellationToken))
            using (var response = await _http.SendAsync(message, cancellationToken))
            using (var data = response.GetApiContent())
            {
                // Any nonzero envelope code becomes an ApiNetworkException carrying the code,
                // message, data and args, which the catch filters in the public methods test
                // through ApiCode.
                if (data.Code != 0) throw new ApiNetworkException(response, data.Code, data.Message, data.Data, data.Args, "", null);
                return data.Data;
            }
        }
        finally
        {
            // In the finally block so the busy state is cleared after exceptions and cancellation
            // as well as after success.
            if (displayProgress) OnBusyStateChanged?.Invoke(isBusy: false);
        }
    }

    /// <summary>
    /// Casts the response content to ApiContent and throws a plain Exception naming the request URI
    /// when the content is not of that type.
    /// </summary>
    private ApiContent ExpectApiContent(HttpResponseMessage httpResponse)
    {
        var content = httpResponse?.Content as ApiContent;
        if (content == null)
        {
            throw new Exception($"The response from the server to {httpResponse.RequestMessage.RequestUri} is not an API response");
        }

        return content;
    }

    #endregion
}
