/*
 * Talks to the game backend over HTTP for the launcher: it fetches the server list, datacenters,
 * player profile, game session, queue status and websocket queue channel URL, and posts a matching
 * configuration. The constructor configures one client builder, but the HttpClient itself is built
 * only when the settings service raises its profile-loaded or branch-changed event, so requests
 * depend on one of those events having fired first. Each public method runs a private request
 * inside the logger's exception-handling wrapper, under its own label. Every request passes
 * through the untyped SendRequest, which unwraps the Code/Data/Message envelope and throws on any
 * nonzero code.
 */
using Eft.Launcher.Base.Network.Http;
using Eft.Launcher.Network.Http;
using Eft.Launcher.Services.BackendService;
using Eft.Launcher.Services.InformationCollectionService;
using Eft.Launcher.Services.SettingsService;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace Eft.Launcher.Base.Services.BackendService
{
   public class GameBackendService : IGameBackendService
   {
      public GameBackendService(
         IHttpClientBuilder httpClientBuilder,
         IInformationCollectionService informationCollectionService,
         ILogger<LauncherBackendService> logger,
         ISettingsService settingsService,
         JsonSerializer jsonSerializer
      )
      {
         _informationCollectionService = informationCollectionService;
         _logger = logger;
         _settingsService = settingsService;
         _jsonSerializer = jsonSerializer;
         // The pipeline is configured once here, with the launcher backend as its starting base
         // address, but no client is built yet; the event handlers below build it against a game
         // backend address.
         _httpClientBuilder = httpClientBuilder
                  .AddExceptionHandling(true)
                  .AddRequestMetadata(false, false, false)
                  .AddAuthentication()
                  .AddLogging<GameBackendService>()
                  .AddApiResponses("Code", "Data", "Message", true)
                  .AddJsonResponses()
                  .AddCompression()
                  .WithBaseAddress(_settingsService.LauncherBackendUri);
         // After a profile loads, the address comes from the currently selected branch; on a
         // branch change it comes from the new branch carried by the event.
         _settingsService.OnUserProfileLoaded += (s, eArgs) =>
         {
            UpdateBaseAddress(_settingsService.SelectedBranch.GameBackendUri);
         };
         _settingsService.OnBranchChanged += (s, eArgs) =>
         {
            UpdateBaseAddress(eArgs.NewBranch.GameBackendUri);
         };
      }

      /// <summary>
      /// Builds a fresh client from the shared builder and swaps the field. A request already
      /// running keeps the client it started with, and later requests use the new address.
      /// </summary>
      private void UpdateBaseAddress(Uri baseAddress)
      {
         _httpClient = _httpClientBuilder.WithBaseAddress(baseAddress).Build();
      }

      /// <summary>
      /// The result always ends with two or three extra Backend entries after whatever the server
      /// returned. For example, four servers from the backend plus a set game backend URI gives
      /// seven entries.
      /// </summary>
      public async Task<IListOfServersResponseData> GetListOfServers()
      {
         ListOfServersResponseData listOfServersData;
         try
         {
            // Any failure to fetch the list, including one rethrown by the wrapper, or an answer
            // without data leaves an empty list so the fixed entries below are still returned.
            listOfServersData = await _logger.WithExceptionsHandling("FORCEALIVE", RequestListOfServers) ?? new ListOfServersResponseData();
         }
         catch
         {
            listOfServersData = new ListOfServersResponseData();
         }
         listOfServersData.Servers.Add(new ServerData(_settingsService.LauncherBackendUri.Host, _settingsService.LauncherBackendUri.Port, ServerType.Backend));
         // Only the game backend URI is checked for null here; the launcher and trading URIs are
         // read without a check.
         if (_settingsService.SelectedBranch.GameBackendUri != null)
         {
            listOfServersData.Servers.Add(new ServerData(_settingsService.SelectedBranch.GameBackendUri.Host, _settingsService.SelectedBranch.GameBackendUri.Port, ServerType.Backend));
         }
         listOfServersData.Servers.Add(new ServerData(_settingsService.SelectedBranch.TradingBackendUri.Host, _settingsService.SelectedBranch.TradingBackendUri.Port, ServerType.Backend));
         return listOfServersData;
      }

      public async Task<DatacenterDto[]> GetDatacenters()
      {
         // The label passed to the wrapper differs from the endpoint name; the parsing happens in
         // RequestDatacenters.
         return await _logger.WithExceptionsHandling(
                  "MMEv2/GetDatacenters",
                  RequestDatacenters
               );
      }

      public async Task SetMatchingConfiguration(string matchingConfiguration)
      {
         // The configuration string is sent as the raw request body, and any data returned on
         // success is discarded.
         await _logger.WithExceptionsHandling(
                  "/SetMatchingConfiguration",
                  () => SendRequest(HttpMethod.Post, "queueManager/setMatchingConfiguration", new StringContent(matchingConfiguration))
               );
      }

      public async Task<PlayerProfile> GetPlayerProfile()
      {
         return await _logger.WithExceptionsHandling(
                  "PlayerProfile",
                  () => SendRequest<PlayerProfile>(
                                HttpMethod.Post,
                                "player/me"
                             )
               );
      }

      public async Task<GameSessionInfo> GetGameSession(JalmetraVersion gameVersion, string branchName)
      {
         var hardwareId = _informationCollectionService.GetHwIdV1();
         var systemInfo = _informationCollectionService.GetSystemInfo();
         // The body is built before the request runs, so failures in hardware or system info
         // collection happen outside the wrapper. The patch version is always sent as "latest",
         // and system info is serialized with the injected serializer.
         var jsonContent = new JsonContent(new JObject
         {
            ["gameVersion"] = new JObject
            {
               ["version"] = gameVersion.ToString(),
               ["branchName"] = branchName,
               ["patchVersion"] = "latest"
            },
            ["hardwareId"] = hardwareId,
            ["systemData"] = JObject.FromObject(systemInfo, _jsonSerializer)
         });
         return await _logger.WithExceptionsHandling(
                                       "GameSessionToken",
                                       async () =>
                                       {
                                          var sessionInfo = await SendRequest<GameSessionInfo>(
                                                                             HttpMethod.Post,
                                                                             "GetSession",
                                                                             jsonContent
                                                                          );
                                          // A response without data or whose Session is empty or
                                          // whitespace is turned into a failure here, so callers
                                          // never receive a session without a token.
                                          if (string.IsNullOrWhiteSpace(sessionInfo?.Session))
                                          {
                                             throw new Exception("Game session cannot be null");
                                          }
                                          return sessionInfo;
                                       }
                                    );
      }

      public async Task<QueueStatusResponseData> GetQueueStatus(string gameSession)
      {
         return await _logger.WithExceptionsHandling(
                  "GetMatch",
                  async () =>
                  {
                     // The session token is sent in a JSON body rather than in the URI.
                     var jsonContent = new JsonContent(new JObject
                     {
                        ["session"] = gameSession
                     });

                     return await SendRequest<QueueStatusResponseData>(
                     		 HttpMethod.Post,
                             "queueManager/status",
                             jsonContent
                          );
                  }
               );
      }

      public async Task<Uri> GetWsQueueChannel()
      {
         return await _logger.WithExceptionsHandling(
                  "GetWsQueueChannel",
                  RequestWsQueueChannel
               );
      }

      public override string ToString()
      {
         // Reports the address of the client most recently built by UpdateBaseAddress.
         return _httpClient.BaseAddress.ToString();
      }

      private async Task<T> SendRequest<T>(HttpMethod method, string requestUri, HttpContent content = null, System.Threading.CancellationToken cancellationToken = default)
      {
         // A success response whose Data is null maps to default(T), which is null for the
         // reference types used by the callers above.
         JToken jToken = await SendRequest(method, requestUri, content, cancellationToken);
         return jToken == null ? default(T) : ApiResponse.ConvertData<T>(jToken, _jsonSerializer);
      }

      private async Task<JToken> SendRequest(HttpMethod method, string requestUri, HttpContent content = null, System.Threading.CancellationToken cancellationToken = default)
      {
         using (var httpRequestMessage = new HttpRequestMessage(method, requestUri))
         {
            // The content is attached to the request, so the using block that disposes the request
            // also disposes the content passed in.
            httpRequestMessage.Content = content;
            using (var httpResponseMessage = await _httpClient.SendAsync(httpRequestMessage, cancellationToken))
            {
               using (var apiContent = ApiResponse.GetApiContent(httpResponseMessage))
               {
                  // Code 0 means success, and its Data may still be null. Any other code throws
                  // ApiNetworkException carrying the response, code, message and data, which then
                  // reaches the caller's exception wrapper.
                  switch (apiContent.Code)
                  {
                     case 0:
                        return apiContent.Data;
                     default:
                        throw new ApiNetworkException(httpResponseMessage, apiContent.Code, apiContent.Message, apiContent.Data);
                  }
               }
            }
         }
      }

      private Task<ListOfServersResponseData> RequestListOfServers()
      {
         return SendRequest<ListOfServersResponseData>(
                   HttpMethod.Post,
                   "GetListOfServers"
                );
      }

      private async Task<DatacenterDto[]> RequestDatacenters()
      {
         var datacentersResponse = await SendRequest(
                                         HttpMethod.Post,
                                         "getAllDatacenters"
                                      );
         // Names of the selected datacenters; a datacenter is flagged selected when its name
         // appears in this list.
         var selectedDatacenters = datacentersResponse["wsSelectedDatacenter"].Values<string>().ToList();
         return (datacentersResponse["dcWsMap"] as JArray).Select(dc =>
         {
            var ipAddresses = dc["region"].Values<string>().Select(ipStr =>
            {
               IPAddress result;

               return IPAddress.TryParse(ipStr, out result) ? result : null;
            }).Where(ip => ip != null).Distinct().ToArray();
            // Region is taken from the "builds" field. A missing average_wait_time gives -1.
            return new DatacenterDto
            {
               Name = dc["name"].Value<string>(),
               Region = dc["builds"].Value<string>(),
               IpAddresses = ipAddresses,
               IsSelected = selectedDatacenters.Contains(dc["name"].Value<string>()),
               AvgWaitTime = ((dc["average_wait_time"] == null) ? -1 : dc["average_wait_time"].Value<int>()),
               MaxPingTime = dc.SelectToken("max_mmepingtime." + dc["builds"].Value<string>())?.Value<int?>() ?? datacentersResponse["max_mmepingtime"]?.Value<int?>() ?? 300
            };
         }).ToArray();
      }

      private async Task<Uri> RequestWsQueueChannel()
      {
         var response = await SendRequest(
                                HttpMethod.Post,
                                "queueManager/getWsQueueChannelUrl"
                             );
         // The Uri constructor throws if ws_url is missing or malformed, and the wrapper in
         // GetWsQueueChannel sees that exception.
         return new Uri(response.Value<string>("ws_url"));
      }

      private readonly IInformationCollectionService _informationCollectionService;

      /// <summary>
      /// Supplies the WithExceptionsHandling wrapper that every public method runs its request
      /// through.
      /// </summary>
      private readonly ILogger<LauncherBackendService> _logger;

      private readonly ISettingsService _settingsService;

      private readonly JsonSerializer _jsonSerializer;

      /// <summary>
      /// Kept so UpdateBaseAddress can build a new client each time the address changes.
      /// </summary>
      private readonly IHttpClientBuilder _httpClientBuilder;

      /// <summary>
      /// Null until one of the settings events has fired, and replaced on each later event.
      /// </summary>
      private HttpClient _httpClient;
   }
}
