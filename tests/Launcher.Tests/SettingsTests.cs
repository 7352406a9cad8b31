/*
 * Exercises the launcher's settings service over a settings file that each test writes in its own
 * temp folder. It covers loading back saved games, branches and selection, migrating an old file,
 * merging the backend's games, switching game, storing a branch's game root in the registry, and
 * falling back to another branch. FakeBranchServices replaces every per-branch service factory
 * with a mock, and LoggingTests reuses it along with Default. Tests that restart call Build twice
 * over the same file, so the second provider reads what the first one saved.
 */
using System;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using Eft.Launcher.Services.BackendService;
using Eft.Launcher.Services.BugReportService;
using Eft.Launcher.Services.GameService;
using Eft.Launcher.Services.SettingsService;
using Eft.Launcher.Services.SiteCommunicationService;
using Eft.Launcher.Services.UpdateServices;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using Moq;
using Newtonsoft.Json.Linq;
using PriteRix.Downloading;
using PriteRix.Services.BackendService;
using PriteRix.Services.BugReportService;
using PriteRix.Services.GameService;
using PriteRix.Services.SiteCommunication;
using PriteRix.Services.UpdateServices;
using Xunit;

namespace Launcher.Tests
{
	/// <summary>
	/// The settings service as the composition root builds it, over a settings file each test writes. The per-branch
	/// services are mocks: these tests are about the games, branches and the file.
	/// </summary>
	public sealed class SettingsTests : IDisposable
	{
		private const string Other = "game_other";
		private readonly string _dir = Path.Combine(Path.GetTempPath(), "settings-" + Guid.NewGuid().ToString("N"));
		/// <summary>
		/// The property named File hides System.IO.File inside this class, so the full name is used
		/// where the type is meant.
		/// </summary>
		private string File => Path.Combine(_dir, "settings.json");

		public SettingsTests()
		{
			Directory.CreateDirectory(_dir);
			// The smallest file the tests start from: schema version, executable name and games
			// root.
			System.IO.File.WriteAllText(File, new JObject { ["schemaVersion"] = 1, ["gameExecutable"] = "Game.exe", ["gamesRootDir"] = "Games" }.ToString());
		}

		public void Dispose() => Directory.Delete(_dir, true);

		private ServiceProvider Build() => FakeBranchServices(new ServiceCollection().AddLauncherServices(File)).BuildLauncherServiceProvider();

		/// <summary>
		/// Registered after AddLauncherServices so these singletons are the ones resolved, since
		/// Microsoft.Extensions.DependencyInjection resolves the last registration of a type.
		/// </summary>
		internal static IServiceCollection FakeBranchServices(IServiceCollection services)
		{
			Fake<IGameBackendServiceFactory, IGameBackendService>(services, f => f.CreateGameBackendService(It.IsAny<Branch>()));
			Fake<IGameUpdateServiceFactory, IGameUpdateService>(services, f => f.CreateGameUpdateService(It.IsAny<Branch>()));
			Fake<IGameServiceFactory, IGameService>(services, f => f.CreateGameService(It.IsAny<Branch>()));
			Fake<IDownloadManagementServiceFactory, IDownloadManagementService>(services, f => f.CreateDownloadManagementService(It.IsAny<Branch>()));
			Fake<IBugReportServiceFactory, IBugReportService>(services, f => f.CreateBugReportService(It.IsAny<Branch>()));
			Fake<ISiteCommunicationServiceFactory, ISiteCommunicationService>(services, f => f.CreateSiteCommunicationService(It.IsAny<Branch>()));
			return services;
		}

		private static void Fake<TFactory, TService>(IServiceCollection services, Expression<Func<TFactory, TService>> create)
			where TFactory : class where TService : class
		{
			var factory = new Mock<TFactory>();
			// Returns takes a factory, so each call gives a new mock service, one per branch, and
			// Mock.Get on a branch's service reaches that branch's own mock.
			factory.Setup(create).Returns(() => new Mock<TService>().Object);
			services.AddSingleton(factory.Object);
		}

		internal static GameDto GameDto(string name, string selected, params BranchDto[] branches) =>
			new GameDto { Name = name, SelectedBranchName = selected, Branches = branches };

		/// <summary>
		/// Branches built here are active and, unless told otherwise, approved, non-default and
		/// with a loopback site.
		/// </summary>
		internal static BranchDto BranchDto(string game, string name, bool isDefault = false,
			BranchParticipationStatus status = BranchParticipationStatus.Approved, string site = "http://127.0.0.1/") =>
			new BranchDto { GameName = game, Name = name, IsDefault = isDefault, IsActive = true, BranchParticipationStatus = status, SiteUri = new Uri(site) };

		/// <summary>
		/// The default game always gets its default branch first, followed by any extras.
		/// </summary>
		internal static GameDto Default(string selected, params BranchDto[] extra) =>
			GameDto(Game.DefaultGameName, selected, new[] { BranchDto(Game.DefaultGameName, Branch.DefaultBranchName, true) }.Concat(extra).ToArray());

		[Fact]
		public void SavedGamesBranchesAndSelectionLoadBack()
		{
			using (var sp = Build())
			{
				var settings = sp.GetRequiredService<ISettingsService>();
				// The other game's branches come without a default one.
				settings.ApplyGames(new[] { Default("beta", BranchDto(Game.DefaultGameName, "beta")), GameDto(Other, null, BranchDto(Other, "test")) });
				// Beta is the default game's selection, while the other game selects nothing.
				var beta = settings.SelectedBranch;
				// Raising Updating on beta's own mock marks it as in installation progress, which
				// the second load must still show.
				Mock.Get(beta.GameUpdateService).Raise(u => u.OnStateChanged += null, beta, GameUpdateState.Updating);
				settings.Language = "ru";
			}

			using (var sp = Build())
			{
				var settings = sp.GetRequiredService<ISettingsService>();
				var game = settings.Games.First();
				Assert.Equal(new[] { Branch.DefaultBranchName, "beta" }, game.Branches.Select(b => b.Name));
				// With no selection and no default, the other game ends on its only branch.
				Assert.Equal("test", settings.Games.Last().SelectedBranch.Name);
				Assert.Same(game, settings.SelectedGame);
				Assert.Equal("beta", settings.SelectedBranch.Name);
				Assert.True(settings.SelectedBranch.IsInInstallationProgress);
				// The relative games root is resolved against the settings file's folder.
				Assert.Equal(Path.Combine(_dir, "Games"), settings.GamesRootDir);
				Assert.Equal("ru", settings.Language);
			}
		}

		[Fact]
		public void OldSettingsFileIsMigrated()
		{
			// An old file with no schemaVersion: the game path is in the \\?\ long-path form, and
			// ip and port sit at top level.
			System.IO.File.WriteAllText(File, @"{""oldGameSettings"": ""\\\\?\\C:\\Game"", ""ip"": ""127.0.0.1"", ""port"": ""80""}");
			using (var sp = Build())
			{
				// The configuration values the migration drops come with the program: the profile's games can be built.
				sp.GetRequiredService<ISettingsService>().ApplyGames(new[] { Default(null) });
			}

			var json = JObject.Parse(System.IO.File.ReadAllText(File));
			Assert.Equal(1, (int)json["schemaVersion"]);
			// The long-path prefix is dropped and the path moves into the first profile.
			Assert.Equal(@"C:\Game", (string)json["profileInfo"][0]["profileLocation"]);
			Assert.Equal("127.0.0.1", (string)json["ip"]);
			Assert.Null(json["oldGameSettings"]);
			// Backend addresses that the old file never had are filled in.
			Assert.NotEmpty(json["launcherBackendUris"]);
		}

		[Fact]
		public void BackendGamesAddUpdateAndRemoveBranches()
		{
			using (var sp = Build())
			{
				var settings = sp.GetRequiredService<ISettingsService>();
				var loaded = 0;
				settings.OnUserProfileLoaded += (s, e) => loaded++;
				settings.ApplyGames(new[] { Default(null, BranchDto(Game.DefaultGameName, "beta")) });
				var game = settings.SelectedGame;
				var live = game.SelectedBranch;
				var beta = game.Branches.Last();

				// The second apply keeps live with a new site address, drops beta and adds test;
				// the returned list holds the removed branches.
				var obsolete = settings.ApplyGames(new[]
				{
					GameDto(Game.DefaultGameName, null,
						BranchDto(Game.DefaultGameName, Branch.DefaultBranchName, true, site: "http://127.0.0.1:81/"),
						BranchDto(Game.DefaultGameName, "test"))
				});

				// The game object and the live branch keep their identity rather than being
				// rebuilt.
				Assert.Same(game, Assert.Single(settings.Games));
				Assert.Same(live, game.Branches.First());
				Assert.Equal(new Uri("http://127.0.0.1:81/"), live.SiteUri);
				Assert.Equal("test", game.Branches.Last().Name);
				Assert.Same(beta, Assert.Single(obsolete));
				// A removed branch's update service is disposed.
				Mock.Get(beta.GameUpdateService).Verify(u => u.Dispose());
				// The profile-loaded event fires once per ApplyGames call.
				Assert.Equal(2, loaded);
			}
		}

		[Fact]
		public void ChangeGameSwitchesSelectionAndRaisesBranchChanged()
		{
			using (var sp = Build())
			{
				var settings = sp.GetRequiredService<ISettingsService>();
				settings.ApplyGames(new[] { Default(null), GameDto(Other, null, BranchDto(Other, Branch.DefaultBranchName, true)) });
				var oldBranch = settings.SelectedBranch;
				OnBranchChangedEventArgs args = null;
				settings.OnBranchChanged += (s, e) => args = e;

				// Switching game raises OnBranchChanged with the previous and the new selected
				// branch, and saves the selection to the file.
				settings.ChangeGame(Other);

				Assert.Equal(Other, settings.SelectedGame.Name);
				Assert.True(settings.SelectedGame.IsSelected);
				Assert.Same(oldBranch, args.OldBranch);
				Assert.Same(settings.SelectedBranch, args.NewBranch);
				Assert.Equal(Other, (string)JObject.Parse(System.IO.File.ReadAllText(File))["selectedGame"]);
			}
		}

		[Fact]
		public void GameRootWrittenThroughAccessServiceIsReadBack()
		{
			using (var sp = Build())
			{
				var settings = sp.GetRequiredService<ISettingsService>();
				// A unique branch name gives this test a registry key of its own, which is removed
				// in finally.
				var name = "b" + Guid.NewGuid().ToString("N");
				settings.ApplyGames(new[] { Default(name, BranchDto(Game.DefaultGameName, name)) });
				var branch = settings.SelectedBranch;
				var root = Path.Combine(_dir, "root");
				Directory.CreateDirectory(root);
				try
				{
					// There is no root until one is set, and a set root alone doesn't count as
					// installed.
					Assert.Null(branch.GetGameRootDir());
					branch.SetGameRootDir(root);
					Assert.Equal(root, branch.GetGameRootDir());
					Assert.False(branch.CheckIsGameInstalled());

					// An empty Game.exe in the root is enough to count as installed.
					System.IO.File.WriteAllText(Path.Combine(root, "Game.exe"), "");
					Assert.True(branch.CheckIsGameInstalled());
					Assert.Equal(Path.Combine(root, "Game.exe"), branch.GetGameMainExeFilePath());
				}
				finally
				{
					Registry.LocalMachine.DeleteSubKeyTree(branch.GetGameUninstallSubKey(), false);
				}
			}
		}

		[Fact]
		public void BranchOfAnotherGameIsRejected()
		{
			using (var sp = Build())
			{
				var settings = sp.GetRequiredService<ISettingsService>();
				// A branch whose GameName names another game is refused, and nothing from that
				// call is kept.
				Assert.Throws<InvalidOperationException>(() => settings.ApplyGames(new[] { GameDto(Other, null, BranchDto(Game.DefaultGameName, Branch.DefaultBranchName, true)) }));
				Assert.Empty(settings.Games);
			}
		}

		[Theory]
		[InlineData("unknown", BranchParticipationStatus.Approved)]
		[InlineData("beta", BranchParticipationStatus.Suspended)]
		public void UnknownOrSuspendedSelectionFallsBackToDefault(string selected, BranchParticipationStatus status)
		{
			using (var sp = Build())
			{
				var settings = sp.GetRequiredService<ISettingsService>();
				settings.ApplyGames(new[] { Default(selected, BranchDto(Game.DefaultGameName, "beta", status: status)) });

				// An unknown name and a suspended branch both end on the default branch.
				Assert.Equal(Branch.DefaultBranchName, settings.SelectedBranch.Name);
			}
		}

		[Fact]
		public void SuspendedSelectionWithNoDefaultBranchFallsBackToTheFirst()
		{
			using (var sp = Build())
			{
				var settings = sp.GetRequiredService<ISettingsService>();
				settings.ApplyGames(new[] { GameDto(Other, "beta", BranchDto(Other, "test"), BranchDto(Other, "beta", status: BranchParticipationStatus.Suspended)) });

				// With no default branch and the selected one suspended, the first branch in the
				// list is chosen.
				Assert.Equal("test", settings.Games.Single().SelectedBranch.Name);
			}
		}
	}
}
