/*
 * Wraps the game backend's HTTP API behind IGameBackendService. Each public method posts to a
 * fixed path and returns the payload, a fallback, or whatever the logger's exception handling
 * yields. Every request goes through the private GetData, which sends through the shared
 * HttpClient, turns a nonzero API code into an exception and raises busy-state events for listed
 * paths. The HttpClient is rebuilt from one preconfigured builder whenever the branch reports an
 * update. Datacenter results are cached until a matching configuration is saved.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using PriteRix.Models;
using Eft.Launcher;
using Eft.Launcher.Base.Network.Http;
using Eft.Launcher.Base.Services.AuthService;
using Eft.Launcher.Base.Services.BackendService;
using Eft.Launcher.Network.Http;
using Eft.Launcher.Services.AuthService;
using Eft.Launcher.Services.BackendService;
using Eft.Launcher.Services.InformationCollectionService;
using Eft.Launcher.Services.SettingsService;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

internal class BackendClient : IGameBackendService, IDisposable
{
	/// <summary>
	/// Matched by prefix in GetData; of the paths used here, only the datacenter list request
	/// matches, so only datacenter fetches toggle busy state.
	/// </summary>
	private static readonly string[] BusyStatePaths =
	{
		"/launcher/datacenters/list"
	};

	public event BusyStateChangedEventHandler OnBusyStateChanged;

	private readonly Branch _branch;
	private readonly IInformationCollectionService _informationCollectionService;
	private readonly ILogger<LauncherBackendService> _logger;
	private readonly ISettingsService _settingsService;
	private readonly IExternalAuthServiceProvider _externalAuthServiceProvider;
	private readonly JsonSerializer _jsonSerializer;
	private readonly IHttpClientBuilder _builder;
	/// <summary>
	/// Null means nothing is cached yet, so GetDatacentersAsync fetches even when useCache is true;
	/// SetMatchingConfiguration resets it to null.
	/// </summary>
	private DatacenterDto[] _cachedDatacenters;
	private HttpClient _httpClient;

	public BackendClient(Branch branch, IHttpClientBuilder httpClientBuilder, IInformationCollectionService informationCollectionService, ILogger<LauncherBackendService> logger, ISettingsService settingsService, IExternalAuthServiceProvider externalAuthServiceProvider, JsonSerializer jsonSerializer, CookieContainer cookieContainer)
	{
		_branch = branch;
		_informationCollectionService = informationCollectionService;
		_logger = logger;
		_settingsService = settingsService;
		_externalAuthServiceProvider = externalAuthServiceProvider;
		_jsonSerializer = jsonSerializer;
		// The handler chain is configured once here; CreateClient only adds the base address and
		// builds, so every rebuilt client shares this setup and the same cookie container.
		_builder = httpClientBuilder
			.AddExceptionHandling(true)
			.AddRequestMetadata(false, false, false, false, false)
			.AddAuthentication()
			.AddLogging<BackendClient>()
			.AddApiResponses(StringTable.grq(49995), StringTable.grq(49991), StringTable.grq(44454), StringTable.grq(44509), true)
			.AddJsonResponses()
			.AddCompression()
			.WithCookieContainer(cookieContainer);

		// Subscribed before the first build, so a later branch update can still produce a client
		// even if the build below fails.
		branch.OnUpdated += _ => CreateClient(_branch.GameBackendUri);
		// A failed initial build is swallowed and leaves _httpClient null until a branch update
		// builds one.
		try
		{
			CreateClient(_branch.GameBackendUri);
		}
		catch
		{
		}
	}

	private void CreateClient(Uri baseAddress)
	{
		_httpClient = _builder
			.WithBaseAddress(baseAddress)
			.Build();
	}

	public async Task<IListOfServersResponseData> GetListOfServers()
	{
		IListOfServersResponseData data;
		try
		{
			// A backend failure or a null payload becomes an empty list, so the locally known
			// servers below are still returned.
			data = await _logger.WithExceptionsHandling("Failed to get list of servers from backend", GetListOfServersData) ?? new ListOfServersResponseData();
		}
		catch
		{
			data = new ListOfServersResponseData();
		}

		// The configured launcher backends and the current game backend are appended after the
		// remote entries as Backend servers; two launcher URIs plus a game URI add three entries.
		foreach (var uri in _settingsService.LauncherBackendUris)
			data.Servers.Add(new ServerData(uri.Host, uri.Port, ServerType.Backend));

		if (_branch.GameBackendUri != null)
			data.Servers.Add(new ServerData(_branch.GameBackendUri.Host, _branch.GameBackendUri.Port, ServerType.Backend));

		return data;
	}

	private Task<ListOfServersResponseData> GetListOfServersData()
	{
		return GetData<ListOfServersResponseData>(HttpMethod.Post, "/launcher/servers/list");
	}

	public async Task<DatacenterDto[]> GetDatacentersAsync(bool useCache)
	{
		// Passing false always refetches and overwrites the cache with the new result.
		if (useCache && _cachedDatacenters != null)
			return _cachedDatacenters;

		_cachedDatacenters = await _logger.WithExceptionsHandling("Failed to get list of datacenters from backend", GetDatacentersData);
		return _cachedDatacenters;
	}

	private async Task<DatacenterDto[]> GetDatacentersData()
	{
		var data = await GetData(HttpMethod.Post, "/launcher/datacenters/list");

		// The lowercase "datacenters" key lists the selected names, while "Datacenters" holds the
		// full entries; an entry is marked selected when its Name appears in the first list.
		var datacenterNames = data["datacenters"].Values<string>().ToList();

		// MaxPingTime for Region "EU" reads "MaxPingMsEU", then the top-level "MaxPing", then 300.
		// AvgWaitTime is -1 when "AvgWaitTimeS" is absent.
		return
			(data["Datacenters"] as JArray)
			.Select(dc => new DatacenterDto
			{
				Name = dc["Name"].Value<string>(),
				Region = dc["Region"].Value<string>(),
				IpAddresses = dc["Ips"].Values<string>()
					.Select(ipStr =>
					{
						// IPs that fail to parse become null and are filtered out; duplicates are
						// removed.
						if (!IPAddress.TryParse(ipStr, out var ip))
							return null;

						return ip;
					})
					.Where(ip => ip != null)
					.Distinct()
					.ToArray(),
				IsSelected = datacenterNames.Contains(dc["Name"].Value<string>()),
				AvgWaitTime = dc["AvgWaitTimeS"] == null ? -1 : dc["AvgWaitTimeS"].Value<int>(),
				MaxPingTime = dc.SelectToken("MaxPingMs" + dc["Region"].Value<string>())?.Value<int?>() ?? data["MaxPing"]?.Value<int?>() ?? 300,
			})
			.ToArray();
	}

	public async Task SetMatchingConfiguration(string matchingConfiguration)
	{
		await _logger.WithExceptionsHandling("Failed to save the matching configuration", () =>
		{
			return GetData(HttpMethod.Post, "/launcher/data/matching_configuration", new StringContent(matchingConfiguration));
		});
		// The cache is dropped so the next GetDatacentersAsync call fetches fresh selection flags
		// instead of returning the old ones.
		_cachedDatacenters = null;
	}

	public async Task<GameSessionInfo> GetGameSessionAsync(JalmetraVersion gameVersion, string branchName, CancellationToken cancellationToken)
	{
		var hwId = _informationCollectionService.GetHwIdV1();
		var systemInfo = _informationCollectionService.GetSystemInfo();
		// The body is built before the request. AuthProvider falls back to the Unknown provider
		// string when no external auth provider is available.
		var jsonContent = new JsonContent(new JObject
		{
			["Version"] = new JObject
			{
				["Latest"] = gameVersion.ToString(),
				["Term"] = branchName,
				["GameEngine"] = "Unity",
			},
			["HwId"] = hwId,
			["SystemInfo"] = JObject.FromObject(systemInfo, _jsonSerializer),
			["AuthProvider"] = _externalAuthServiceProvider.Get()?.AuthServiceType.ToBackendProviderString() ?? AuthServiceType.Unknown.ToBackendProviderString(),
		});

		return await _logger.WithExceptionsHandling("Failed to get game session info from backend", async () =>
		{
			return await GetData<GameSessionInfo>(HttpMethod.Post, "/launcher/game/start", jsonContent, cancellationToken);
		});
	}

	public Task CancelQueueWaiting()
	{
		// ContinueWith discards the result and any fault, so the returned task completes once the
		// cancel attempt finishes, whatever its outcome.
		return _logger.WithExceptionsHandling("Failed to cancel queue waiting", async () =>
		{
			return await GetData(HttpMethod.Post, "/launcher/matching/cancel");
		}).ContinueWith(t => Task.CompletedTask);
	}

	public Task<Uri> GetWsQueueChannel()
	{
		return _logger.WithExceptionsHandling("Failed to get the queue channel from backend", async () =>
		{
			// The "ws_url" string in the payload is parsed into the returned Uri.
			return new Uri((await GetData(HttpMethod.Post, "queueManager/getWsQueueChannelUrl")).Value<string>("ws_url"));
		});
	}

	public Task<JToken> ActivateCode(string activationCode)
	{
		return _logger.WithExceptionsHandling("Failed to activate code", async () =>
		{
			// nameof makes the JSON key the literal "activationCode".
			return await GetData(HttpMethod.Post, "/launcher/client/code/activate", new JsonContent(new JObject
			{
				[nameof(activationCode)] = activationCode,
			}));
		});
	}

	public override string ToString()
	{
		// Shows the base address of the current client, which changes after branch updates.
		return _httpClient.BaseAddress.ToString();
	}

	private async Task<T> GetData<T>(HttpMethod method, string requestUri, HttpContent content = null, CancellationToken cancellationToken = default)
	{
		var data = await GetData(method, requestUri, content, cancellationToken);
		// A null payload returns default(T) without attempting conversion.
		return data != null ? ApiResponse.ConvertData<T>(data, _jsonSerializer) : default;
	}

	private async Task<JToken> GetData(HttpMethod method, string requestUri, HttpContent content = null, CancellationToken cancellationToken = default)
	{
		// Only paths starting with a BusyStatePaths entry raise busy-state events; the finally
		// block always pairs true with false, even when the request throws or is cancelled.
		var raisesBusyState = BusyStatePaths.Any(r => requestUri.StartsWith(r));

		try
		{
			if (raisesBusyState)
				OnBusyStateChanged?.Invoke(true);

			using var request = new HttpRequestMessage(method, requestUri)
			{
				Content = content,
			};

			using var response = await _httpClient.SendAsync(request, cancellationToken);
			using var apiContent = response.GetApiContent();

			// Any nonzero code throws ApiNetworkException, carrying the response, message, data
			// and args. Code zero returns Data, which may be null.
			if (apiContent.Code != 0)
				throw new ApiNetworkException(response, apiContent.Code, apiContent.Message, apiContent.Data, apiContent.Args);

			return apiContent.Data;
		}
		finally
		{
			if (raisesBusyState)
				OnBusyStateChanged?.Invoke(false);
		}
	}

	public void Dispose()
	{
		// Unsubscribing each delegate stops this instance from keeping subscribers reachable; a
		// null event means there is nothing to remove.
		if (OnBusyStateChanged == null)
			return;

		foreach (var d in OnBusyStateChanged.GetInvocationList())
			OnBusyStateChanged -= d as BusyStateChangedEventHandler;
	}
}
