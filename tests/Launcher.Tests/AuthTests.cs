/*
 * Tests sign-in and the session end to end against one StandInServer, which serves as both the
 * launcher backend and the auth center. Each test instance writes its own settings file pointing
 * both URI lists at that server, builds the launcher's container from it, and resolves
 * IAuthService and the backend client. The constructor hooks the server's RequestReceived event
 * before anything is resolved, so every launcher-configuration request's Authorization header and
 * every refresh request are recorded for the assertions. Tests seed accounts on the server, call
 * the auth service or an external store sign-in, then compare the service's token with the
 * server's record of its owner and with the stored settings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Eft.Launcher;
using Eft.Launcher.Base.Services.AuthService;
using Eft.Launcher.Network.Http;
using Eft.Launcher.Services.AuthService;
using Eft.Launcher.Services.BackendService;
using Eft.Launcher.Services.SettingsService;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using PriteRix.Services.AuthService;
using StandIn;
using Xunit;

namespace Launcher.Tests
{
	/// <summary>
	/// Sign-in and the session against the stand-in auth center, as the composition root joins them: the auth
	/// service, and the launcher backend client whose requests carry the token.
	/// </summary>
	public sealed class AuthTests : IDisposable
	{
		/// <summary>
		/// The same pair is registered on the server with AddAccount and then used to sign in, so
		/// the server accepts it unless a test passes another password.
		/// </summary>
		private const string Login = "player@example.test", Password = "secret";
		private readonly StandInServerFixture _stand = new StandInServerFixture();
		/// <summary>
		/// A fresh folder per test instance, so no two tests share a settings file; Dispose deletes
		/// it.
		/// </summary>
		private readonly string _dir = Path.Combine(Path.GetTempPath(), "auth-" + Guid.NewGuid().ToString("N"));
		private readonly ServiceProvider _provider;
		private readonly IAuthService _auth;
		private readonly ILauncherBackendService _backend;
		/// <summary>
		/// Authorization headers of launcher-configuration requests, in arrival order. A request
		/// without the header adds null, which the sign-out test checks through LastSentToken.
		/// </summary>
		private readonly List<string> _configurationTokens = new List<string>();
		/// <summary>
		/// Errors raised through OnAuthorizationError; the refresh test expects none while a
		/// refresh succeeds and exactly one after the server refuses the refresh.
		/// </summary>
		private readonly List<AuthServiceException> _authorizationErrors = new List<AuthServiceException>();
		/// <summary>
		/// Counts requests to the refresh path. The request handler updates it with
		/// Interlocked.Increment.
		/// </summary>
		private int _refreshes;

		private StandInServer Server => _stand.Server;

		public AuthTests()
		{
			Directory.CreateDirectory(_dir);
			var file = Path.Combine(_dir, "settings.json");
			// Only the schema version and the two URI lists are written, both holding the server's
			// base URI, so sign-in, refresh and backend calls all reach the same server.
			File.WriteAllText(file, new JObject
			{
				["schemaVersion"] = 1,
				["launcherBackendUris"] = new JArray(_stand.BaseUri.ToString()),
				["authCenterUris"] = new JArray(_stand.BaseUri.ToString()),
			}.ToString());
			// Subscribed before the container is built, so even requests made while services start
			// are recorded.
			Server.RequestReceived += r =>
			{
				if (r.Url.AbsolutePath == HttpPaths.LauncherConfiguration)
					lock (_configurationTokens) _configurationTokens.Add(r.Headers["Authorization"]);
				if (r.Url.AbsolutePath == HttpPaths.AuthenticationRefreshPath)
					Interlocked.Increment(ref _refreshes);
			};
			// The container is built from the file written above; the services resolved next share
			// it, which is how the backend client sees the token IAuthService keeps.
			_provider = new ServiceCollection().AddLauncherServices(file).BuildLauncherServiceProvider();
			_auth = _provider.GetRequiredService<IAuthService>();
			// Only authorization errors raised after this subscription are collected, which covers
			// everything the tests call.
			_auth.OnAuthorizationError += e => _authorizationErrors.Add(e);
			_backend = _provider.GetRequiredService<ILauncherBackendService>();
		}

		/// <summary>
		/// The container is disposed before the server stops, and a folder that cannot be deleted
		/// is left in place rather than failing the test.
		/// </summary>
		public void Dispose()
		{
			_provider.Dispose();
			_stand.Dispose();
			try { Directory.Delete(_dir, true); } catch (IOException) { }
		}

		/// <summary>
		/// Returns the newest recorded header, which may be null. Last throws if no configuration
		/// request has been made yet.
		/// </summary>
		private string LastSentToken()
		{
			lock (_configurationTokens) return _configurationTokens.Last();
		}

		[Fact]
		public async Task SignIn_KeepsTheTokenSendsItToTheBackendAndStoresTheAccount()
		{
			// AddAccount returns the id the server assigned, which must reappear as the stored
			// account's id.
			var accountId = Server.AddAccount(Login, Password);

			await _auth.LogIn(Login, Password, CancellationToken.None);
			await _backend.GetLauncherConfiguration();

			// The backend request must carry the kept access token as a Bearer header, and the
			// server must map that token back to the login.
			Assert.Equal("Bearer " + _auth.Token.AccessToken, LastSentToken());
			Assert.Equal(Login, Server.TokenOwner(_auth.Token.AccessToken));
			var settings = _provider.GetRequiredService<ISettingsService>();
			Assert.Equal(Login, settings.LoginOrEmail);
			Assert.Equal(accountId, settings.Account.Id);
		}

		[Fact]
		public async Task WrongPassword_IsRefusedWithTheServersError()
		{
			Server.AddAccount(Login, Password);

			// The refused sign-in surfaces as ApiNetworkException with the server's error code
			// rather than an auth-service error, and no token is kept.
			var e = await Assert.ThrowsAsync<ApiNetworkException>(() => _auth.LogIn(Login, "wrong", CancellationToken.None));

			Assert.Equal(StandInServer.WrongCredentialsCode, e.ApiCode);
			Assert.Null(_auth.Token);
		}

		[Fact]
		public async Task ExpiredToken_IsRefreshedOnceAndTheCallRepeated_ARefusedRefreshRaisesTheAuthorizationError()
		{
			Server.AddAccount(Login, Password);
			await _auth.LogIn(Login, Password, CancellationToken.None);
			// Kept so the token issued by the refresh can be compared with it.
			var first = _auth.Token;
			Server.ExpireAccessTokens();

			// The first request fails on the expired token; the client refreshes once and repeats
			// the call with the new token.
			await _backend.GetLauncherConfiguration();

			Assert.Equal(1, _refreshes);
			Assert.NotEqual(first.AccessToken, _auth.Token.AccessToken);
			// Exactly two configuration requests: the failed one with the old token, then the
			// repeat with the new one.
			Assert.Equal(new[] { "Bearer " + first.AccessToken, "Bearer " + _auth.Token.AccessToken }, _configurationTokens);
			Assert.Empty(_authorizationErrors);

			// Now the refresh itself is refused, so the call fails with
			// AuthServiceTokenExpiredException, one authorization error is raised, the token is
			// cleared, and the refresh count reaches 2.
			Server.RevokeSessions();
			await Assert.ThrowsAsync<AuthServiceTokenExpiredException>(() => _backend.GetLauncherConfiguration());

			Assert.Equal(JalmetraExceptionCode.AccessTokenExpired, Assert.Single(_authorizationErrors).JalmetraExceptionCode);
			Assert.Null(_auth.Token);
			Assert.Equal(2, _refreshes);
		}

		[Fact]
		public async Task NewDevice_AsksForTheActivationCode_TheCodeSentCompletesTheSignIn()
		{
			Server.AddAccount(Login, Password, newDevicesNeedActivation: true);

			// The first sign-in from an unknown device stops with HardwareActivationRequired and
			// keeps no token; a wrong code then fails with DeviceActivationError.
			var required = await Assert.ThrowsAsync<AuthServiceException>(() => _auth.LogIn(Login, Password, CancellationToken.None));
			Assert.Equal(JalmetraExceptionCode.HardwareActivationRequired, required.JalmetraExceptionCode);
			var wrong = await Assert.ThrowsAsync<AuthServiceException>(() => _auth.ActivateHardware("000"));
			Assert.Equal(JalmetraExceptionCode.DeviceActivationError, wrong.JalmetraExceptionCode);
			Assert.Null(_auth.Token);

			// The code the server issued for this login completes the sign-in started above
			// without another password.
			await _auth.ActivateHardware(Server.DeviceActivationCode(Login));

			Assert.Equal(Login, Server.TokenOwner(_auth.Token.AccessToken));
			// Signing out and in again succeeds with no activation step, so the activated device
			// is remembered.
			await _auth.LogOut();
			await _auth.LogIn(Login, Password, CancellationToken.None);
			Assert.NotNull(_auth.Token);
		}

		[Fact]
		public async Task SteamSignIn_KeepsTheSession_PurchasesStayNotOwned()
		{
			// SteamSdk yields a session ticket only for a non-zero id in this variable, so without
			// it the Steam sign-in has no user.
			Environment.SetEnvironmentVariable("STEAM_USER_ID", "76561190000000001");
			// Of the registered external sign-in services, the one whose type is Steam.
			var steam = _provider.GetServices<IExternalAuthService>().Single(s => s.AuthServiceType == AuthServiceType.Steam);
			var signedIn = 0;
			steam.OnLogIn += () => signedIn++;

			await steam.LoginAsync();
			var granted = await steam.SendOwnershipOffersAsync(await steam.GetOwnershipOffersAsync());

			Assert.Equal(1, signedIn);
			// The owner is "Steam:" followed by 76561190000000001 written as 16 lowercase hex
			// digits, 010fffff2587fc01, which is the prefix SteamSdk puts on the ticket.
			Assert.Equal("Steam:010fffff2587fc01", Server.TokenOwner(_auth.Token.AccessToken));
			Assert.Equal(0, granted);
			// The server grants none of the offers, and the last store request names the provider
			// as "Steam".
			Assert.Equal("Steam", (string)Server.StoreRequests.Last()["provider"]);
		}

		[Fact]
		public async Task StoreSignInUnderEgs_RunsThroughTheNativeStandIn_PurchasesStayNotOwned()
		{
			// The store's command line (-egs, sandbox, deployment, exchange code), which EgsArgs read at start.
			var args = (Dictionary<string, string>)typeof(EgsArgs).GetField("_dict", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
			// The arguments are written into the private static dictionary that EgsArgs reads, and
			// the finally block removes them so later tests see no store launch.
			var storeArgs = new Dictionary<string, string> { ["egs"] = null, ["epic_sandboxid"] = "sandbox-id", ["epic_deploymentid"] = "deployment-id", ["AUTH_PASSWORD"] = "exchange-code" };
			foreach (var arg in storeArgs)
				args[arg.Key] = arg.Value;
			try
			{
				// A second container is built after the arguments are set; the token checked below
				// belongs to this container's IAuthService, not the one the constructor built.
				using (var provider = new ServiceCollection().AddLauncherServices(Path.Combine(_dir, "settings.json")).BuildLauncherServiceProvider())
				{
					var store = provider.GetRequiredService<IExternalAuthServiceProvider>().Get();

					await store.LoginAsync();
					var granted = await store.SendOwnershipOffersAsync(await store.GetOwnershipOffersAsync());

					var owner = Server.TokenOwner(provider.GetRequiredService<IAuthService>().Token.AccessToken);
					// The server records the account under the backend provider string of
					// EpicGameStore followed by a colon and an id.
					Assert.StartsWith(AuthServiceType.EpicGameStore.ToBackendProviderString() + ":", owner);
					Assert.Equal(0, granted);
				}
			}
			finally
			{
				foreach (var arg in storeArgs)
					args.Remove(arg.Key);
			}
		}

		[Fact]
		public async Task LogOut_EndsTheSession_NoTokenIsSentAfterwards()
		{
			Server.AddAccount(Login, Password);
			await _auth.LogIn(Login, Password, CancellationToken.None);
			var token = _auth.Token;

			// After sign-out the next backend call goes out without an Authorization header, the
			// server no longer knows the old token, and the stored account is cleared.
			await _auth.LogOut();
			await _backend.GetLauncherConfiguration();

			Assert.Null(_auth.Token);
			Assert.Null(LastSentToken());
			Assert.Null(Server.TokenOwner(token.AccessToken));
			Assert.Null(_provider.GetRequiredService<ISettingsService>().Account);
		}
	}
}
