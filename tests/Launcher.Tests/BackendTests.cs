/*
 * Tests the launcher's backend-facing services over one branch: game packages and update chains,
 * datacenters and matching settings, the server list, API error codes, feedback and licence data,
 * system info, bug reports and client logs. LauncherHarness builds the real container over a
 * settings file of its own in a temporary folder. It swaps the per-branch game, update and
 * download factories, the dialog service and the external store provider for Moq mocks, and points
 * the launcher backend, game backend, site and logs upload at one StandInServer. Its constructor
 * ends by loading the user profile from that server and applying its games, so Branch is the
 * selected default branch with its services ready. Each test seeds server state, calls a service,
 * then checks both the returned value and what the server recorded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Eft.Launcher;
using Eft.Launcher.Base.Services.AuthService;
using Eft.Launcher.Logging;
using Eft.Launcher.Network.Http;
using Eft.Launcher.Services.BackendService;
using Eft.Launcher.Services.BugReportService;
using Eft.Launcher.Services.ClientLogs;
using Eft.Launcher.Services.DialogService;
using Eft.Launcher.Services.GameService;
using Eft.Launcher.Services.SettingsService;
using Eft.Launcher.Services.UpdateServices;
using Microsoft.Extensions.DependencyInjection;
using Moq;
using Newtonsoft.Json.Linq;
using PriteRix.Downloading;
using PriteRix.Services.BackendService;
using PriteRix.Services.GameService;
using PriteRix.Services.UpdateServices;
using StandIn;
using Xunit;

namespace Launcher.Tests
{
	/// <summary>
	/// The launcher as the composition root builds it, over a settings file of its own, with one game whose branch
	/// has its game backend and site on the stand-in server. The game, update and download services and the store
	/// sign-in provider of other areas, and the GUI's dialog service, are mocks.
	/// </summary>
	internal sealed class LauncherHarness : IDisposable
	{
		/// <summary>
		/// The server every URI in the settings and in the profile's branch points at; Dispose
		/// stops it after the container.
		/// </summary>
		public readonly StandInServerFixture Stand = new StandInServerFixture();
		public readonly string Dir = Path.Combine(Path.GetTempPath(), "launcher-" + Guid.NewGuid().ToString("N"));
		public readonly ServiceProvider Provider;
		public readonly ISettingsService Settings;
		public readonly Branch Branch;
		/// <summary>
		/// Shortcut used by tests to seed and inspect the server's state.
		/// </summary>
		public StandInServer Server => Stand.Server;

		/// <summary>
		/// With no URIs given, DefaultIfEmpty makes the server's base URI the only launcher
		/// backend.
		/// </summary>
		public LauncherHarness(params Uri[] launcherBackendUris)
		{
			Directory.CreateDirectory(Dir);
			var file = Path.Combine(Dir, "settings.json");
			// Both report size limits are 1 << 20, which is 1,048,576 bytes. The one channel
			// endpoint takes its scheme from the string table and its authority from the server.
			File.WriteAllText(file, new JObject
			{
				["schemaVersion"] = 1,
				["gameExecutable"] = "Game.exe",
				["gamesRootDir"] = "Games",
				["launcherTempDir"] = "Temp",
				["language"] = "en",
				["maxBugReportSize"] = 1 << 20,
				["maxCrashReportSize"] = 1 << 20,
				["launcherBackendUris"] = new JArray(launcherBackendUris.DefaultIfEmpty(Stand.BaseUri).Select(u => u.ToString())),
				["channels"] = new JArray(new JObject { ["endpoint"] = StringTable.grq(6284) + "://" + Stand.BaseUri.Authority + "/" }),
			}.ToString());
			var services = new ServiceCollection().AddLauncherServices(file);
			// The update and download factories return a fresh mock for any branch, so the branch
			// can build those services without real downloads.
			Fake<IGameUpdateServiceFactory, IGameUpdateService>(services, f => f.CreateGameUpdateService(It.IsAny<Branch>()));
			Fake<IDownloadManagementServiceFactory, IDownloadManagementService>(services, f => f.CreateDownloadManagementService(It.IsAny<Branch>()));
			var game = new Mock<IGameService>();
			game.SetupGet(g => g.GameVersion).Returns(JalmetraVersion.TryParse("0.1.2.3", out var v) ? v : default);
			// The same game mock is returned for every branch, so Mock.Get on Branch.GameService
			// reaches it in the tests.
			services.AddSingleton(Mock.Of<IGameServiceFactory>(f => f.CreateGameService(It.IsAny<Branch>()) == game.Object));
			services.AddSingleton(Mock.Of<IDialogService>());
			services.AddSingleton(Mock.Of<IExternalAuthServiceProvider>());
			// Launcher logs are written to the harness folder, where the client-log test places
			// its launcher.log.
			services.AddSingleton(new LogOptions { FileLogOptions = { LogsDirectory = Dir } });
			Provider = services.BuildLauncherServiceProvider();
			Settings = Provider.GetRequiredService<ISettingsService>();
			// The games come from the user profile, as the main window loads them after sign-in.
			Server.ProfileGames.Add(JObject.FromObject(new GameDto
			{
				Name = Game.DefaultGameName, SelectedBranchName = Branch.DefaultBranchName,
				Branches = new[]
				{
					new BranchDto
					{
						GameName = Game.DefaultGameName, Name = Branch.DefaultBranchName, IsDefault = true, IsActive = true,
						GameBackendUri = Stand.BaseUri, SiteUri = Stand.BaseUri, LogsUri = new Uri(Stand.BaseUri, StandInServer.LogsPath + "upload"),
					},
				},
			}));
			// Blocks on the async profile call with Result, so the constructor returns only after
			// the games are applied and Branch can be read.
			Settings.ApplyGames(Provider.GetRequiredService<ILauncherBackendService>().GetUserProfile().Result.Games);
			Branch = Settings.SelectedBranch;
		}

		/// <summary>
		/// Registers a mock factory whose method returns a new mock service on every call, because
		/// Returns is given a lambda that runs per call.
		/// </summary>
		private static void Fake<TFactory, TService>(IServiceCollection services, System.Linq.Expressions.Expression<Func<TFactory, TService>> create)
			where TFactory : class where TService : class
		{
			var factory = new Mock<TFactory>();
			factory.Setup(create).Returns(() => new Mock<TService>().Object);
			services.AddSingleton(factory.Object);
		}

		/// <summary>
		/// Encodes the text as UTF-8 bytes and passes on the server's return value.
		/// </summary>
		public string AddFile(string relativePath, string text) => Stand.AddFile(relativePath, System.Text.Encoding.UTF8.GetBytes(text));

		public void Dispose()
		{
			// Container first, then the server, then the temporary folder; a folder that cannot be
			// deleted is left behind.
			Provider.Dispose();
			Stand.Dispose();
			try { Directory.Delete(Dir, true); } catch (IOException) { }
		}
	}

	public class BackendTests
	{
		[Fact]
		public async Task GamePackageAndUpdateChainOfABranch_DeprecatedGivesNullOrEmpty()
		{
			using (var h = new LauncherHarness())
			{
				h.AddFile("game/1.1.zip", "package");
				// Two package versions are registered for the same file; the request without a
				// version must answer with the newer, 1.1.0.0.
				h.Server.AddGamePackage("eft", "live", "1.0.0.0", "game/1.1.zip");
				h.Server.AddGamePackage("eft", "live", "1.1.0.0", "game/1.1.zip");
				h.Server.AddGameUpdate("eft", "live", "1.0.0.0", "1.1.0.0", "game/1.0-1.1.bin");
				var backend = h.Provider.GetRequiredService<ILauncherBackendService>();

				var package = await backend.GetGamePackage("eft", "live");
				Assert.Equal("1.1.0.0", package.Version.ToString());
				// 7 is the size of the package file, "package" encoded as UTF-8.
				Assert.Equal(7, package.RequiredFreeSpace);
				Assert.Equal(new Uri(h.Stand.BaseUri, "game/1.1.zip").ToString(), package.DownloadUri);
				var updates = await backend.GetGameUpdates("eft", "live");
				Assert.Equal("1.0.0.0 1.1.0.0", string.Join(" ", updates.Select(u => u.FromVersion + " " + u.Version)));

				// An older version and an unknown branch are answered with code 300.
				JalmetraVersion.TryParse("1.0.0.0", out var old);
				Assert.Null(await backend.GetGamePackage("eft", "live", old));
				Assert.Empty(await backend.GetGameUpdates("eft", "unknown"));
			}
		}

		[Fact]
		public async Task DatacentersAreReadAndTheMatchingConfigurationIsSaved()
		{
			using (var h = new LauncherHarness())
			{
				// DC-1 lists one valid address twice plus a string that is no IP address, and its
				// wait and ping times are set; DC-2 leaves both times null.
				h.Server.Datacenters.Add(("DC-1", "EU", new[] { "127.0.0.2", "not an ip", "127.0.0.2" }, 40, 120));
				h.Server.Datacenters.Add(("DC-2", "NA", new[] { "127.0.0.3" }, null, null));
				h.Server.MaxPing = 250;
				var busy = new List<bool>();
				var backend = h.Branch.GameBackendService;
				// The busy flag must turn on and then off exactly once around the datacenter
				// request.
				backend.OnBusyStateChanged += busy.Add;

				var datacenters = await backend.GetDatacentersAsync(true);
				Assert.Equal(new[] { true, false }, busy);
				// The invalid entry is dropped and the duplicate collapses, leaving a single
				// 127.0.0.2.
				Assert.Equal(new[] { IPAddress.Parse("127.0.0.2") }, datacenters[0].IpAddresses);
				// DC-1 keeps its own 40 and 120; DC-2's missing wait time becomes -1 and its
				// missing ping limit takes the server's MaxPing of 250.
				Assert.Equal((40, 120, -1, 250), (datacenters[0].AvgWaitTime, datacenters[0].MaxPingTime, datacenters[1].AvgWaitTime, datacenters[1].MaxPingTime));
				Assert.DoesNotContain(datacenters, d => d.IsSelected);
				// The matching page gets them written with the container's serializer settings.
				var page = JArray.Parse(Newtonsoft.Json.JsonConvert.SerializeObject(datacenters, h.Provider.GetRequiredService<Newtonsoft.Json.JsonSerializerSettings>()));
				Assert.Equal(("DC-1", false, "127.0.0.2"), ((string)page[0]["name"], (bool)page[0]["isSelected"], (string)page[0]["ipAddresses"][0]));

				// The selection is sent as raw JSON naming DC-2, and the server must store exactly
				// that name.
				await backend.SetMatchingConfiguration("{\"sel\":[\"DC-2\"]}");
				Assert.Equal(new[] { "DC-2" }, h.Server.SelectedDatacenters);
				// Saving drops the cached list, so the selection is read again.
				Assert.Equal(new[] { false, true }, (await backend.GetDatacentersAsync(true)).Select(d => d.IsSelected));
			}
		}

		[Fact]
		public async Task ServersListHasTheGameServersThenTheBackends()
		{
			using (var h = new LauncherHarness())
			{
				h.Server.GameServers.Add(("127.0.0.5", 17000));
				// The game server comes first, then two backend entries, each the server's
				// loopback address and port, since every backend URI in the harness is that
				// server.
				var servers = (await h.Branch.GameBackendService.GetListOfServers()).Servers.ToList();
				Assert.Equal(new[] { "127.0.0.5:17000:GameServer", $"127.0.0.1:{h.Stand.BaseUri.Port}:Backend", $"127.0.0.1:{h.Stand.BaseUri.Port}:Backend" },
					servers.Select(s => $"{s.HostNameOrIpAddress}:{s.Port}:{s.ServerType}"));
			}
		}

		[Fact]
		public async Task ApiErrorCodesSurfaceAsApiNetworkException()
		{
			using (var h = new LauncherHarness())
			{
				h.Server.ActivationCodes.Add("A-1");
				var backend = h.Branch.GameBackendService;
				// The first activation of a seeded code succeeds; repeating it fails with the
				// server's not-found code and the code itself as the first argument.
				Assert.True((bool)(await backend.ActivateCode("A-1"))["activated"]);
				var e = await Assert.ThrowsAsync<ApiNetworkException>(() => backend.ActivateCode("A-1"));
				Assert.Equal((StandInServer.CodeNotFoundCode, "A-1"), (e.ApiCode, (string)e.ApiArgs[0]));

				// A game session is refused until the game is granted.
				JalmetraVersion.TryParse("0.1.2.3", out var version);
				// The session is refused with the not-owned code until GrantGame, after which it
				// is returned and the start request carries the mocked version 0.1.2.3.
				var refused = await Assert.ThrowsAsync<ApiNetworkException>(() => backend.GetGameSessionAsync(version, "live", CancellationToken.None));
				Assert.Equal(StandInServer.NotOwnedCode, refused.ApiCode);
				h.Server.GrantGame();
				Assert.NotEmpty((await backend.GetGameSessionAsync(version, "live", CancellationToken.None)).Session);
				Assert.Equal("0.1.2.3", (string)h.Server.GameStarts.Last()["Version"]["Latest"]);
			}
		}

		[Fact]
		public async Task FeedbackFormDataAndLicenceState()
		{
			using (var h = new LauncherHarness())
			{
				h.Server.FeedbackCategories.Add("Sound");
				var site = h.Branch.SiteCommunicationService;
				// The site returns the form data as a JSON string with categories numbered from 1
				// in the order they were added.
				Assert.Equal("{\"categories\":[{\"id\":1,\"name\":\"Sound\"}]}", await site.GetFeedbackFormData());
				// The licence agreement is required until the server records it as accepted.
				Assert.True(await site.CheckIfLicenseAgreementIsRequired());
				h.Server.AcceptLicense();
				Assert.False(await site.CheckIfLicenseAgreementIsRequired());
			}
		}

		[Fact]
		public async Task SystemInfoIsSentOnlyWhenItsChecksumChanged()
		{
			using (var h = new LauncherHarness())
			{
				var site = h.Branch.SiteCommunicationService;
				// The first call sends the system info and stores its checksum; the second finds
				// the stored checksum unchanged and sends nothing, so the server holds one entry.
				await site.SendSystemInfo();
				await site.SendSystemInfo();
				Assert.Single(h.Server.SystemInfos);
				Assert.Equal((string)h.Server.SystemInfos[0]["checksum"], h.Settings.SystemInfoChecksum);
			}
		}

		[Fact]
		public async Task BugReportIsZippedAndUploadedWithItsFields_ASecondSendIsRefused()
		{
			using (var h = new LauncherHarness())
			{
				var log = Path.Combine(h.Dir, "game.log");
				File.WriteAllText(log, "log text");
				var bugReports = h.Branch.BugReportService;
				var progress = new List<int>();
				bugReports.OnBugReportSendingProgress += (s, e) => progress.Add(e.Progress);
				var gate = new ManualResetEventSlim();
				// Blocks the server's handling of the bug report upload, for up to 5000 ms, so the
				// first send is still running when the second one starts.
				h.Server.RequestReceived += r => { if (r.Url.AbsolutePath == StandInServer.BugReportPath) gate.Wait(5000); };

				// Attachments are passed as URI-escaped paths; the log's text must come back
				// unchanged in the uploaded zip under its file name.
				var first = bugReports.SendBugReport(CrashType.BugReport, "It broke", 3, 1700000000, new[] { Uri.EscapeDataString(log) });
				// A send started while another is running is refused at once with the busy code.
				var busy = await Assert.ThrowsAsync<BugReportServiceException>(() => bugReports.SendBugReport(CrashType.BugReport));
				Assert.Equal(JalmetraExceptionCode.TheBugReportCanNotBeSentBecauseTheBugReportServiceIsBusy, busy.JalmetraExceptionCode);
				// Releases the blocked upload so the first send can finish.
				gate.Set();
				var result = await first;

				var report = h.Server.BugReports.Single();
				// Four reports are left after this one, and the id the service returns is the one
				// the server assigned.
				Assert.Equal((4, report.Id), (result.BugReportsLeft, result.BugReportId));
				// The server's form fields must hold, in this order, the description, 3, the
				// timestamp, 0, the language, the mocked game version and 0.
				Assert.Equal(("It broke", "3", "1700000000", "0", "en", "0.1.2.3", "0"),
					(report.Fields["h45892"], report.Fields["h45900"], report.Fields["h45237"], report.Fields["h45218"], report.Fields["h45224"], report.Fields["h45201"], report.Fields["h45214"]));
				using (var zip = new ZipArchive(new MemoryStream(report.File)))
				{
					Assert.Equal("log text", new StreamReader(zip.GetEntry("game.log").Open()).ReadToEnd());
					Assert.NotNull(zip.GetEntry("gIiKGg=="));
				}
				// Progress reports start at 0, and the temporary folder is empty once the send has
				// finished.
				Assert.Equal(0, progress.First());
				Assert.Empty(Directory.GetFileSystemEntries(h.Settings.LauncherTempDir));
			}
		}

		[Fact]
		public void BugReportDataListsTheGameLogsUnderLogs()
		{
			using (var h = new LauncherHarness())
			{
				var root = Path.Combine(h.Dir, "root");
				// The game root gets a Logs folder with a single subfolder, log_1, the one entry
				// expected in the report data.
				Directory.CreateDirectory(Path.Combine(root, "Logs", "log_1"));
				// The branch only lists game logs for an installed game, so the mocked check
				// returns true.
				Mock.Get(h.Branch.GameService).Setup(g => g.CheckGameIsInstalled()).Returns(true);
				h.Branch.SetGameRootDir(root);
				try
				{
					Assert.Equal("log_1", (string)h.Branch.BugReportService.GetBugReportData()["Logs"].Single()["name"]);
				}
				finally
				{
					// Deletes the branch's uninstall subkey under LocalMachine even when the
					// assertion fails; false keeps the call from throwing if the key is absent.
					Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree(h.Branch.GetGameUninstallSubKey(), false);
				}
			}
		}

		[Fact]
		public async Task ClientLogsAreZippedAndSentToTheBranchLogsAddress()
		{
			using (var h = new LauncherHarness())
			{
				File.WriteAllText(Path.Combine(h.Dir, "launcher.log"), "launcher log");
				// The launcher log written to the logs folder must reach the branch's logs address
				// inside a zip, under the launcher folder.
				await h.Provider.GetRequiredService<IClientLogService>().SendLastLogsAsync(h.Branch);
				using (var zip = new ZipArchive(new MemoryStream(h.Server.ReceivedLogs.Single())))
					Assert.Equal("launcher log", new StreamReader(zip.GetEntry("launcher/launcher.log").Open()).ReadToEnd());
			}
		}
	}
}
