/*
 * Calls the launcher backend API through one preconfigured HttpClient and turns its coded envelope
 * responses into typed results. Each public method runs its request inside
 * _logger.WithExceptionsHandling with a label, and calls the generic GetContentResponseJson. That
 * sends the request, requires the response content to be an ApiContent and throws
 * ApiNetworkException for any nonzero code. Otherwise it hands the Data token to ConvertData.
 * Several methods catch API code 300 and turn it into null or an empty result, or log it and
 * rethrow.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using PriteRix.Services.BackendService;
using Eft.Launcher.Base.Network.Http;
using Eft.Launcher.Network.Http;
using Eft.Launcher.Services;
using Eft.Launcher.Services.BackendService;
using Eft.Launcher.Services.SettingsService;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Eft.Launcher.Base.Services.BackendService
{
    public partial class LauncherBackendService : ILauncherBackendService
    {
        #region Private Members

        // Network
        private readonly HttpClient _http;

        // System
        private readonly ILogger _logger;
        private readonly JsonSerializer _jsonSerializer;

        #endregion

        #region Constructor & Initialization

        public LauncherBackendService(
            IHttpClientBuilder httpClientBuilder, 
            ISettingsService settingsService,
            ILogger<LauncherBackendService> logger,
            JsonSerializer jsonSerializer)
        {
            // The client is built once here and shared by every request, and its base address
            // comes from settings, so the request paths used below are relative to that address.
            _http = httpClientBuilder
                .AddExceptionHandling()
                .AddRequestMetadata(addClientVersion: false, addBrowserVersion: false, addLanguage: false)
                .AddAuthentication()
                .AddLogging<LauncherBackendService>()
                .AddApiResponses(
                    ApiCodes.Unauthorized,
                    ApiCodes.TooManyRequests,
                    ApiCodes.GetContent)
                .AddJsonResponses()
                .AddCompression()
                .WithBaseAddress(settingsService.LauncherBackendUri)
                .Build();
            _logger = logger;
            _jsonSerializer = jsonSerializer;
        }
        
        #endregion

        #region Api Methods

        [SuppressMessage("ReSharper", "StringLiteralTypo")]
        public async Task<LauncherPackageInfo> GetLauncherPackage()
        {
            try
            {
                // The label string only identifies the call to the logging wrapper; the path
                // embeds the running launcher's release version.
                return await _logger.WithExceptionsHandling("<launcher-request>", () =>
                    GetContentResponseJson<LauncherPackageInfo>(
                        HttpMethod.Get,
                        $"/launcher-releases/{LauncherVersion.ReleaseVersion}/get-content"));
            }
            catch (ApiNetworkException apiException) when (apiException.ApiCode == 300)
            {
                // API code 300 means no launcher package, so it is logged and the caller gets
                // null; any other failure keeps propagating.
                _logger.LogWarning("Launcher update does not exist on the server.");
                return null;
            }
        }
        
        public async Task<GamePackageInfo> GetGamePackage(JalmetraVersion version = default)
        {
            try
            {
                // With the default version nothing is appended, so the path ends at "game/";
                // otherwise the version's string form is appended directly after it.
                var versionPath = version == default ? "" : $"{version}";
                return await _logger.WithExceptionsHandling("<game-package-request>", () =>
                    GetContentResponseJson<GamePackageInfo>(
                        HttpMethod.Get,
                        "/patches/get-content-for-version/game/" + versionPath));
            }
            catch (ApiNetworkException apiException) when (apiException.ApiCode == 300)
            {
                // Unlike the launcher request, code 300 here is only logged and then rethrown, so
                // callers still receive the ApiNetworkException.
                _logger.LogWarning("Game update does not exist on the server.");
                throw;
            }
        }

        [SuppressMessage("ReSharper", "StringLiteralTypo")]
        public async Task<IReadOnlyCollection<GameUpdateInfo>> GetGameUpdates()
        {
            try
            {
                var updates = await _logger.WithExceptionsHandling("<game-updates-request>", () =>
                    GetContentResponseJson<List<GameUpdateInfo>>(
                        HttpMethod.Get,
                        "/launcher-patches/get-content-patches-chain"));
                // A null Data token makes the generic helper return null, which is replaced by an
                // empty list so a successful call never yields null.
                return updates ?? new List<GameUpdateInfo>();
            }
            catch (ApiNetworkException apiException) when (apiException.ApiCode == 300)
            {
                _logger.LogWarning("Game updates does not exist on the server.");
                // Code 300 also yields an empty collection, so callers cannot tell a missing chain
                // from an empty one.
                return new GameUpdateInfo[0];
            }
        }

        [SuppressMessage("ReSharper", "StringLiteralTypo")]
        public async Task<LauncherDistribResponseData> GetLauncherDistrib()
        {
            try
            {
                // This POST passes skipAuth, so the request is flagged with SkipAuth before it is
                // sent.
                return await _logger.WithExceptionsHandling("<launcher-request>", () =>
                    GetContentResponseJson<LauncherDistribResponseData>(
                        HttpMethod.Post,
                        "/launcher/getLauncherDistrib",
                        skipAuth: true));
            }
            catch (ApiNetworkException apiException) when (apiException.ApiCode == 300)
            {
                _logger.LogWarning("Launcher Distrib does not exist on the server.");
                return null;
            }
        }
        public Task<UserProfile> GetUserProfile()
        {
            // There is no code-300 handling here: any nonzero API code reaches the caller as
            // ApiNetworkException through the wrapper.
            return _logger.WithExceptionsHandling("<user-profile-request>", () => 
                GetContentResponseJson<UserProfile>(HttpMethod.Post, "/launcher/profile"));
        }

        public Task SendAnalytics(JContainer json)
        {
            // The untyped overload is used, so the returned Data token is discarded; the JSON
            // payload is wrapped in JsonContent as the request body.
            return _logger.WithExceptionsHandling("<analytics-request>", () =>
                GetContentResponseJson(HttpMethod.Post, 
                    "/launcher/data",
                    new JsonContent(json)));
        }

        public override string ToString()
        {
            // Identifies the service by the backend base address configured on the client.
            return _http.BaseAddress.ToString();
        }
        
        #endregion

        //--------------------------------------------

        #region Private Methods
        
        private async Task<T> GetContentResponseJson<T>(
            HttpMethod httpMethod, 
            string requestUri,
            HttpContent content = null,
            bool skipAuth = false,
            CancellationToken cancellationToken = default)
        {
            var data = await GetContentResponseJson(httpMethod, requestUri, content, skipAuth, cancellationToken);
            // For example, a successful response with no Data gives default(T), which is null for
            // these reference types; otherwise the token goes to ConvertData<T>.
            return data != null ? ConvertData<T>(data) : default;
        } 
        
        private async Task<JToken> GetContentResponseJson(
            HttpMethod httpMethod,
            string requestUri,
            HttpContent content = null,
            bool skipAuth = false,
            CancellationToken cancellationToken = default)
        {
            // The request owns the passed content, and disposing the request at the end of the
            // method also disposes that content.
            using var request = new HttpRequestMessage(httpMethod, requestUri) { Content = content };
            if (skipAuth)
                request.SkipAuth();
            using var httpResponse = await _http.SendAsync(request, cancellationToken);
            using var apiContent = GetApiResponse(httpResponse);
            // Zero is the only success code; any other code becomes ApiNetworkException carrying
            // the response, code, message and data, which callers filter on ApiCode.
            if (apiContent.Code != 0)
                throw new ApiNetworkException(httpResponse, apiContent.Code, apiContent.Message, apiContent.Data);
            return apiContent.Data;
        }

        private ApiContent GetApiResponse(HttpResponseMessage httpResponse)
        {
            var content = httpResponse?.Content;
            // Any content that is not an ApiContent, including null content, is rejected with a
            // plain Exception naming the request URI.
            if (content is not ApiContent apiContent)
                throw new Exception($"The response does not contain Api data. Request URI: {httpResponse.RequestMessage.RequestUri}");
            return apiContent;
        }

        #endregion
    }
}
