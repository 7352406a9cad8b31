/*
 * Drives the store SDK wrapper through the launcher's container against a native SDK library,
 * recording every log entry with the name of the thread that wrote it. BuildServices registers the
 * SDK with one platform for product "launcher" and info-level native logging. StartAsync
 * initializes the SDK and fetches that platform, and SignInAccountAsync logs in with an exchange
 * code to obtain an account id. The tests then cover repeated initialization, Connect login and
 * user creation, offer and ownership queries, and stats. They also cover shutdown when the
 * container is disposed, and disposal of the SDK's task scheduler while a task runs. Completions
 * arrive from the SDK's own tick loop, never from the test.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Jalmetra.Egs.Sdk;
using Jalmetra.Egs.Sdk.Auth;
using Jalmetra.Egs.Sdk.Connect;
using Jalmetra.Egs.Sdk.Logging;
using Jalmetra.Egs.Sdk.Platform;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Xunit;

namespace Launcher.Tests
{
	/// <summary>
	/// The store SDK wrapper against the native stand-in (stubs/EosSdk, built next to this assembly).
	/// </summary>
	public class EgsSdkTests
	{
		private const string Product = "launcher";
		private static readonly CancellationToken None = CancellationToken.None;
		/// <summary>
		/// Shared with ListLoggerProvider, which appends to it under a lock; each entry is the
		/// writing thread's name and the message text.
		/// </summary>
		private readonly List<(string Thread, string Text)> log = new List<(string, string)>();

		private ServiceProvider BuildServices()
		{
			// The composition root adds the store SDK when the launcher runs in store mode (EgsArgs).
			var services = new ServiceCollection().AddLauncherServices(null);
			// Trace minimum level, so the container filters nothing out before the list logger
			// sees it.
			services.AddLogging(b => b.AddProvider(new ListLoggerProvider(this.log)).SetMinimumLevel(LogLevel.Trace));
			services.AddEgsSdk()
				.WithPlatform(new EgsSdkPlatformOptions
				{
					ProductName = Product, ProductId = "product-id", SandboxId = "sandbox-id",
					DeploymentId = "deployment-id", ClientId = "client-id", ClientSecret = "client-secret",
				})
				.Configure(o => o.Logging[EgsLogCategory.AllCategories] = EgsLogLevel.Info);
			return services.BuildLauncherServiceProvider();
		}

		private static async Task<IEgsPlatform> StartAsync(ServiceProvider provider)
		{
			await provider.GetRequiredService<IEgsSdk>().InitializeAsync();
			// Valid only after InitializeAsync has completed.
			return provider.GetEgsPlatform(Product);
		}

		/// <summary>
		/// Returns the account's local user id, which the other calls take as their user.
		/// </summary>
		private static async Task<string> SignInAccountAsync(IEgsPlatform platform)
			=> (await platform.Auth.LoginAsync(null, "exchange-code", LoginCredentialType.ExchangeCode,
				AuthScopeFlags.BasicProfile, None)).LocalUserId;

		[Fact]
		public async Task InitializesOnceAndCreatesOnePlatformPerProductOnTheSdkThread()
		{
			using (var provider = this.BuildServices())
			{
				var sdk = provider.GetRequiredService<IEgsSdk>();
				await sdk.InitializeAsync();
				// The second call is a no-op; the single "Initialize() done" entry below proves
				// it.
				await sdk.InitializeAsync();
				var platform = provider.GetEgsPlatform(Product);

				Assert.Same(platform, sdk[Product]);
				Assert.Same(platform, sdk.Single());
				// A product that was never configured is an error, not null.
				Assert.Throws<InvalidOperationException>(() => sdk["other"]);
				Assert.Single(this.log, e => e.Text == "egs::Initialize() done");
				// The native log arrives through the callback, from the dedicated SDK thread.
				Assert.Single(this.log, e => e.Text == "[LogEOS]: Platform created for product product-id"
					&& e.Thread == "StaThreadTaskScheduler");
				// The tick loop delivers the completion without the test ticking.
				Assert.NotEmpty(await SignInAccountAsync(platform));
			}
		}

		[Fact]
		public async Task ConnectCreatesUserLogsInAndCopiesIdToken()
		{
			using (var provider = this.BuildServices())
			{
				var platform = await StartAsync(provider);
				var accountId = await SignInAccountAsync(platform);
				var authToken = await platform.Auth.CopyIdTokenAsync(accountId, None);

				// A first Connect login with an unlinked token fails with InvalidUser and carries
				// the continuance token that creates the user.
				var newUser = await Assert.ThrowsAsync<EgsSdkException>(() =>
					platform.Connect.LoginAsync(authToken, ExternalCredentialType.EpicIdToken, None));
				Assert.Equal(ResultCode.InvalidUser, newUser.ResultCode);
				var userId = await platform.Connect.CreateUserAsync(newUser.ContinuanceToken, None);

				var login = await platform.Connect.LoginAsync(authToken, ExternalCredentialType.EpicIdToken, None);
				Assert.Equal(userId, login.LocalUserId);
				Assert.Equal(LoginStatus.LoggedIn, await platform.Connect.GetLoginStatusAsync(userId, None));
				// Three dot-separated parts, the header.payload.signature shape of a JWT.
				Assert.Equal(3, (await platform.Connect.CopyIdTokenAsync(userId, None)).Split('.').Length);
				var mappings = await platform.Connect.QueryExternalAccountMappingsAsync(new[] { accountId }, userId,
					ExternalAccountType.Epic, None);
				Assert.Equal(userId, mappings.LocalUserId);
				await Assert.ThrowsAsync<EgsSdkException>(() => platform.Connect.CopyIdTokenAsync("unknown-user", None));
			}
		}

		[Fact]
		public async Task EcomListsOffersWithTheirItems()
		{
			using (var provider = this.BuildServices())
			{
				var platform = await StartAsync(provider);
				// An id that never signed in is refused.
				await Assert.ThrowsAsync<EgsSdkException>(() => platform.Ecom.QueryOffersAsync("not-signed-in", None));

				var offers = await platform.Ecom.QueryOffersAsync(await SignInAccountAsync(platform), None);

				Assert.Equal(new[] { "offer-standard", "offer-upgrade", "offer-coins" }, offers.Select(o => o.Id));
				// The second offer holds two items and the other offers hold one each; the third
				// offer's price is reported as invalid.
				Assert.Equal(new[] { 1, 2, 1 }, offers.Select(o => o.Items.Length));
				Assert.Equal("item-bonus", offers[1].Items[1].Id);
				Assert.Equal(ResultCode.EcomCatalogOfferPriceInvalid, offers[2].PriceResult);
				Assert.All(offers, o => Assert.Equal("sandbox-id", o.CatalogNamespace));
			}
		}

		[Fact]
		public async Task OwnershipOfTheSandboxesIsAnsweredNotOwned()
		{
			using (var provider = this.BuildServices())
			{
				var platform = await StartAsync(provider);
				var accountId = await SignInAccountAsync(platform);

				var ownership = await platform.Ecom.QueryOwnershipBySandboxIdsAsync(accountId,
					new[] { "sandbox-id", "sandbox-two" }, None);

				Assert.Equal(new[] { "sandbox-id", "sandbox-two" }, ownership.Select(o => o.SandboxId));
				Assert.All(ownership, o => Assert.Empty(o.OwnedCatalogItemIds));
			}
		}

		[Fact]
		public async Task IngestedStatIsQueriedBack()
		{
			using (var provider = this.BuildServices())
			{
				var platform = await StartAsync(provider);
				var newUser = await Assert.ThrowsAsync<EgsSdkException>(() =>
					platform.Connect.LoginAsync("device-token", ExternalCredentialType.DeviceIdAccessToken, None));
				var userId = await platform.Connect.CreateUserAsync(newUser.ContinuanceToken, None);
				var stats = new Dictionary<string, int> { ["wins"] = 2, ["matches"] = 5 };

				await platform.Stats.IngestStatAsync(userId, userId, stats, None);
				// The second submission adds 1 to wins, so the query returns 2 + 1 = 3.
				await platform.Stats.IngestStatAsync(null, userId, new Dictionary<string, int> { ["wins"] = 1 }, None);
				var queried = await platform.Stats.QueryStatsAsync(userId, userId, null, null, new[] { "wins" }, None);

				Assert.Equal(3, Assert.Single(queried, s => s.Name == "wins").Value);
				// A refused submission fails the task instead of leaving it waiting.
				var refused = platform.Stats.IngestStatAsync(null, "", stats, None);
				// The 5 s delay bounds the wait, so a task that never completes fails the
				// assertion instead of hanging.
				Assert.Same(refused, await Task.WhenAny(refused, Task.Delay(5000)));
				await Assert.ThrowsAsync<EgsSdkException>(() => refused);
			}
		}

		[Fact]
		public async Task DisposingTheContainerShutsTheSdkDown()
		{
			var provider = this.BuildServices();
			await StartAsync(provider);

			provider.Dispose();

			// The container's disposal shut the native SDK down.
			Assert.Contains(this.log, e => e.Text == "[LogEOS]: SDK shut down");
			// After shutdown the native SDK can be initialised again.
			using (var next = this.BuildServices())
				await next.GetRequiredService<IEgsSdk>().InitializeAsync();
		}

		[Fact]
		public void DisposingTheSchedulerWhileATaskRunsEndsItsThreadQuietly()
		{
			object unhandled = null;
			// Catches unhandled exceptions from any thread, including the scheduler's worker.
			UnhandledExceptionEventHandler onUnhandled = (s, e) => unhandled = e.ExceptionObject;
			AppDomain.CurrentDomain.UnhandledException += onUnhandled;
			using (var provider = this.BuildServices())
			{
				var factory = provider.GetRequiredService<TaskFactory>();
				var started = new ManualResetEventSlim();
				var release = new ManualResetEventSlim();
				// The task blocks until released, so the scheduler is disposed while the task is
				// running.
				var running = factory.StartNew(() => { started.Set(); release.Wait(); });
				started.Wait();

				((IDisposable)factory.Scheduler).Dispose();
				release.Set();

				running.Wait();
				// The worker goes back to its wait, on the disposed event; nothing there may go unhandled.
				Thread.Sleep(500);
			}
			// Removed before the assertion so that the handler does not outlive this test.
			AppDomain.CurrentDomain.UnhandledException -= onUnhandled;
			Assert.Null(unhandled);
		}

		/// <summary>
		/// One object serves as both the provider and the logger for every category. Writes are
		/// locked because the SDK thread and the test thread log concurrently.
		/// </summary>
		private sealed class ListLoggerProvider : ILoggerProvider, ILogger
		{
			private readonly List<(string, string)> entries;

			public ListLoggerProvider(List<(string, string)> entries) => this.entries = entries;

			public ILogger CreateLogger(string categoryName) => this;

			public IDisposable BeginScope<TState>(TState state) => null;

			public bool IsEnabled(LogLevel logLevel) => true;

			public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception,
				Func<TState, Exception, string> formatter)
			{
				lock (this.entries)
					this.entries.Add((Thread.CurrentThread.Name, formatter(state, exception)));
			}

			public void Dispose()
			{
			}
		}
	}
}
