/*
 * Drives one game branch's update and game services through install, a chained patch update,
 * repair, cancel, resume and play, against a local HTTP server from StandInServerFixture. Each
 * test instance writes its own settings file in a fresh temp folder, builds the launcher's service
 * provider from it, and registers one game with a single "live" branch whose backend and site
 * point at that server. Helpers build a version's files, zip them, and register them on the server
 * as a full package or as a patch step. Tests then call the branch's IGameUpdateService and check
 * installed bytes, GameVersion, states and events.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Eft.Launcher.Services.BackendService;
using Eft.Launcher.Services.DialogService;
using Eft.Launcher.Services.SettingsService;
using Eft.Launcher.Services.UpdateServices;
using Jalmetra.Network.MultichannelDownloading;
using Microsoft.Extensions.DependencyInjection;
using Moq;
using Newtonsoft.Json.Linq;
using PriteRix.Services.BackendService;
using PriteRix.Services.UpdateServices;
using PriteRix.Updating;
using Xunit;

namespace Launcher.Tests
{
	/// <summary>
	/// A branch's update and game services as the composition root builds them, against the stand-in server. Packages
	/// hold the stand-in game executable (its file version stamped per version), a data file and the consistency info.
	/// </summary>
	public sealed class GameUpdateTests : IDisposable
	{
		/// <summary>
		/// Upper bound used by Within; an awaited event that takes longer fails the test instead of
		/// hanging it.
		/// </summary>
		private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);
		private readonly StandInServerFixture _server = new StandInServerFixture();
		/// <summary>
		/// A fresh folder per test instance keeps settings, the install and the firewall rules file
		/// apart across tests.
		/// </summary>
		private readonly string _dir = Path.Combine(Path.GetTempPath(), "update-" + Guid.NewGuid().ToString("N"));
		/// <summary>
		/// A random game name gives this instance its own branch registry key, so Dispose deletes
		/// only that key.
		/// </summary>
		private readonly string _game = "game_" + Guid.NewGuid().ToString("N").Substring(0, 8);
		private readonly ServiceProvider _services;
		private readonly Branch _branch;

		public GameUpdateTests()
		{
			Directory.CreateDirectory(_dir);
			// The firewall step runs the netsh stand-in.
			var hostCommands = Path.Combine(RepositoryRoot(), "stubs", "HostCommands");
			// PATH is prepended only when the folder is not already in it, so repeated
			// constructions in one process don't keep growing it.
			if (!Environment.GetEnvironmentVariable("PATH").Contains(hostCommands))
				Environment.SetEnvironmentVariable("PATH", hostCommands + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
			// The netsh command writes its rules into this per-instance file, and the install test
			// reads them back.
			Environment.SetEnvironmentVariable("NETSH_RULES", Path.Combine(_dir, "netsh-rules"));
			var settingsFile = Path.Combine(_dir, "settings.json");
			// The download channel's endpoint takes the same authority (host and port) as the
			// backend URI, so packages are fetched from the same server.
			File.WriteAllText(settingsFile, new JObject
			{
				["schemaVersion"] = 1, ["gameExecutable"] = "Game.exe", ["gamesRootDir"] = "Games", ["launcherTempDir"] = "Temp",
				["launcherBackendUris"] = new JArray(_server.BaseUri.ToString()),
				["channels"] = new JArray(new JObject { ["endpoint"] = StringTable.grq(6284) + "://" + _server.BaseUri.Authority + "/" }),
			}.ToString());
			// The dialog service comes with the GUI program; the bug report service asks it only after a game crash.
			_services = new ServiceCollection().AddLauncherServices(settingsFile).AddSingleton(Mock.Of<IDialogService>()).BuildLauncherServiceProvider();
			// With 64 KiB chunks a 1 MiB package takes many ranged requests, which the cancel and
			// resume tests rely on.
			_services.GetRequiredService<MultichannelDownloaderOptions>().ChunkSize = 64 * 1024;
			var settings = _services.GetRequiredService<ISettingsService>();
			settings.ApplyGames(new[]
			{
				new GameDto
				{
					Name = _game, SelectedBranchName = "live", Branches = new[]
					{
						new BranchDto { GameName = _game, Name = "live", IsDefault = true, IsActive = true, GameBackendUri = _server.BaseUri, SiteUri = _server.BaseUri }
					}
				}
			});
			// This is the branch object the settings service built, and its update and game
			// services are the ones under test.
			_branch = settings.Games.Single(g => g.Name == _game).SelectedBranch;
		}

		public void Dispose()
		{
			// Passing false means no exception when the key was never written, for example when a
			// test fails before installing.
			Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree(_branch.GetGameUninstallSubKey(), false);
			_services.Dispose();
			_server.Dispose();
			// Deletion is best effort, because a file still held open would otherwise raise an
			// IOException after the assertions passed.
			try { Directory.Delete(_dir, true); } catch (IOException) { }
		}

		private IGameUpdateService Updates => _branch.GameUpdateService;
		private string InstallDir => Path.Combine(_dir, "Installed");
		private string ExeDir => Path.GetDirectoryName(Path.Combine(InstallDir, _branch.Game.Path));
		private string DataFile => Path.Combine(InstallDir, "Data", "level.bin");

		private static string RepositoryRoot()
		{
			// Walks up from the test output folder to the folder holding Launcher.sln. At the
			// drive root Path.GetDirectoryName gives null, so that file must be in some ancestor
			// folder.
			var dir = AppDomain.CurrentDomain.BaseDirectory;
			while (!File.Exists(Path.Combine(dir, "Launcher.sln"))) dir = Path.GetDirectoryName(dir);
			return dir;
		}

		/// <summary>The game's files for a version: the executable stamped with it, a data file, the consistency info.</summary>
		private Dictionary<string, byte[]> Files(string version, int dataSize = 100 * 1024)
		{
			var exe = File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Game.exe"));
			byte[] stamp = Encoding.Unicode.GetBytes("1.0.0.0"), versionStamp = Encoding.Unicode.GetBytes(version);
			for (var i = 0; i <= exe.Length - stamp.Length; i++)
				if (exe.Skip(i).Take(stamp.Length).SequenceEqual(stamp)) Array.Copy(versionStamp, 0, exe, i, stamp.Length);
			var data = new byte[dataSize];
			// The seed is the version string's hash, which is stable within a process, so
			// different versions get different data and one version always gets the same bytes
			// during a run.
			new Random(version.GetHashCode()).NextBytes(data);
			var files = new Dictionary<string, byte[]> { [_branch.Game.Path] = exe, ["Data/level.bin"] = data };
			// Each entry records the size, a checksum that is the plain sum of the bytes, and
			// whether the file is critical (only the .exe).
			var entries = files.Select(f => new ConsistencyInfoEntry
			{
				Path = f.Key, Size = f.Value.Length, IsCritical = f.Key.EndsWith(".exe"), Checksum = f.Value.Sum(b => (int)b)
			});
			// ToArray runs before the indexer stores its result, so the lazy query sees only the
			// executable and the data file and the info never lists itself.
			files[ConsistencyInfo.FileName] = Encoding.UTF8.GetBytes(JObject.FromObject(new ConsistencyInfo { Entries = entries.ToArray() }).ToString());
			return files;
		}

		private static byte[] Zip(IEnumerable<KeyValuePair<string, byte[]>> entries)
		{
			using (var stream = new MemoryStream())
			{
				// The archive is disposed before ToArray because ZipArchive writes its central
				// directory on dispose; reading the stream earlier would give an incomplete zip.
				using (var zip = new ZipArchive(stream, ZipArchiveMode.Create))
					foreach (var entry in entries)
						using (var entryStream = zip.CreateEntry(entry.Key).Open())
							entryStream.Write(entry.Value, 0, entry.Value.Length);
				return stream.ToArray();
			}
		}

		/// <summary>
		/// Serves the zip at games/&lt;version&gt;.zip and registers it as the live branch's full
		/// package. It returns the files so tests can compare installed bytes and patch from them.
		/// </summary>
		private Dictionary<string, byte[]> Publish(string version, int dataSize = 100 * 1024)
		{
			var files = Files(version, dataSize);
			_server.AddFile($"games/{version}.zip", Zip(files));
			_server.Server.AddGamePackage(_game, "live", version, $"games/{version}.zip");
			return files;
		}

		/// <summary>An update file: every file patched with the given algorithm, the consistency info replaced whole.</summary>
		private void PublishUpdate(Dictionary<string, byte[]> from, Dictionary<string, byte[]> to, string fromVersion, string toVersion, byte algorithmId)
		{
			// Single throws unless exactly one registered algorithm has this id.
			var algorithm = _services.GetServices<IPatchAlgorithm>().Single(a => a.Id == algorithmId);
			var entries = new Dictionary<string, byte[]>();
			var manifest = new JArray();
			foreach (var file in to)
			{
				// Every file except the consistency info is sent as a patch, so `from` must hold
				// each other key of `to`.
				var isPatch = file.Key != ConsistencyInfo.FileName;
				var patch = new MemoryStream();
				if (isPatch) algorithm.CreatePatch(new MemoryStream(from[file.Key]), new MemoryStream(file.Value), patch);
				entries[file.Key] = isPatch ? patch.ToArray() : file.Value;
				// Patched files are listed as "Modified" and the consistency info, stored whole,
				// as "New", each with the algorithm id.
				manifest.Add(new JObject { ["Path"] = file.Key, ["State"] = isPatch ? "Modified" : "New", ["Algorithm"] = algorithmId });
			}
			// The manifest goes into the archive as its own entry named UpdateManifest, beside the
			// patch entries.
			entries["UpdateManifest"] = Encoding.UTF8.GetBytes(new JObject { ["Entries"] = manifest }.ToString());
			_server.AddFile($"games/{fromVersion}-{toVersion}.zip", Zip(entries));
			// Registered as the step from fromVersion to toVersion; the update check strings such
			// steps into a chain that starts at the installed version.
			_server.Server.AddGameUpdate(_game, "live", fromVersion, toVersion, $"games/{fromVersion}-{toVersion}.zip");
		}

		private async Task Install()
		{
			// Asks the backend for the package it names for the live branch, which is the one
			// Publish registered.
			var package = await _services.GetRequiredService<ILauncherBackendService>().GetGamePackage(_game, "live");
			await Updates.DownloadAndInstallGame(InstallDir, package);
		}

		private static async Task<T> Within<T>(Task<T> task)
		{
			// WhenAny returns whichever task finishes first. If the delay wins, Assert.Same fails;
			// otherwise the second await yields the result or rethrows the task's exception.
			Assert.Same(task, await Task.WhenAny(task, Task.Delay(Timeout)));
			return await task;
		}

		[Fact]
		public async Task InstallIntoAnEmptyFolderGivesTheInstalledVersionAndFirewallRules()
		{
			var files = Publish("1.0.0.1");
			var states = new List<GameUpdateState>();
			// Records every reported state in order, for the sequence check below.
			Updates.OnStateChanged += (b, s) => states.Add(s);

			await Install();

			Assert.Equal("1.0.0.1", _branch.GameVersion.ToString());
			Assert.Equal(files["Data/level.bin"], File.ReadAllBytes(DataFile));
			// Expects exactly three transitions: into updating, into installing, and back to no
			// action.
			Assert.Equal(new[] { GameUpdateState.Updating, GameUpdateState.InstallingUpdate, GameUpdateState.NoAction }, states.ToArray());
			Assert.False(_branch.IsInInstallationProgress);
			// netsh must have written a rule line for the branch's app id that names the installed
			// executable's full path.
			Assert.Contains(File.ReadAllLines(Environment.GetEnvironmentVariable("NETSH_RULES")),
				r => r.StartsWith($"name=\"{_branch.GetGameAppId()}\"") && r.Contains(Path.Combine(InstallDir, _branch.Game.Path)));
		}

		[Fact]
		public async Task UpdateThroughATwoStepChainPatchesTheFilesAndRaisesTheVersion()
		{
			var v1 = Publish("1.0.0.1");
			await Install();
			var v2 = Files("1.0.0.2");
			var v3 = Files("1.0.0.3");
			PublishUpdate(v2, v3, "1.0.0.2", "1.0.0.3", 1);
			// A newer version that no chain from the installed one reaches is a wrong answer.
			var wrong = await Assert.ThrowsAsync<UpdateServiceException>(() => Updates.CheckForGameUpdate(false));
			Assert.Equal(Eft.Launcher.JalmetraExceptionCode.WrongResponseWhenCheckingTheGameUpdates, wrong.JalmetraExceptionCode);
			// Adding the missing first step, with algorithm id 0, links the chain, so this one
			// update applies patches of both algorithms.
			PublishUpdate(v1, v2, "1.0.0.1", "1.0.0.2", 0);
			InstallationResult? result = null;
			// Set from the completion event; it stays null if the event never fires.
			Updates.OnUpdateCompleted += (b, from, to, r) => result = r;

			var chain = await Updates.CheckForGameUpdate(false);
			// The chain lists each step in order, up to the newest version.
			Assert.Equal(new[] { "1.0.0.2", "1.0.0.3" }, chain.Select(u => u.Version.ToString()));
			await Updates.UpdateGameIfRequired(chain);

			Assert.Equal("1.0.0.3", _branch.GameVersion.ToString());
			Assert.Equal(v3["Data/level.bin"], File.ReadAllBytes(DataFile));
			Assert.Equal(InstallationResult.Success, result);
			Assert.Equal(GameUpdateState.NoAction, Updates.State);
		}

		[Fact]
		public async Task RepairFetchesADamagedFileAgainAndChecksTellQuickFromFull()
		{
			var files = Publish("1.0.0.1");
			await Install();
			foreach (var file in files)
				_server.AddFile("games/1.0.0.1/" + file.Key, file.Value);
			var damaged = (byte[])files["Data/level.bin"].Clone();
			// XOR with 0xFF turns byte b into 255 - b, which changes the byte sum by 255 - 2b.
			// That amount is odd and so never zero: the size stays the same but the checksum
			// always differs. For example, b = 10 becomes 245 and the sum rises by 235.
			damaged[10] ^= 0xFF;
			File.WriteAllBytes(DataFile, damaged);

			// The data file is not critical: only the full check reads its bytes.
			Assert.True((await Check(ConsistencyCheckingMode.Quick)).IsSuccess);
			Assert.Equal(new[] { "Data/level.bin" }, (await Check(ConsistencyCheckingMode.Full)).BrokenFiles);

			await Updates.Repair();

			Assert.Equal(files["Data/level.bin"], File.ReadAllBytes(DataFile));
			Assert.True((await Check(ConsistencyCheckingMode.Full)).IsSuccess);
			Assert.Equal(GameUpdateState.NoAction, Updates.State);
		}

		private async Task<ConsistencyCheckingResult> Check(ConsistencyCheckingMode mode)
		{
			// The check reports its result through an event, so the handler is attached before the
			// call and completes this source.
			var done = new TaskCompletionSource<ConsistencyCheckingResult>();
			// TrySetResult ignores any later report instead of throwing.
			Action<Branch, ConsistencyCheckingResult> handler = (b, r) => done.TrySetResult(r);
			Updates.OnConsistencyCheckingDone += handler;
			Updates.CheckConsistency(mode, false);
			var result = await Within(done.Task);
			Updates.OnConsistencyCheckingDone -= handler;
			return result;
		}

		[Fact]
		public async Task CancelDuringTheDownloadLeavesNoInstallAndTheStateReturns()
		{
			// With 1 MiB of data the package spans many 64 KiB ranged requests.
			Publish("1.0.0.1", 1024 * 1024);
			_server.Server.RequestReceived += r =>
			{
				// A request with a Range header is a chunk of the package download, so cancelling
				// there stops the install mid-download.
				if (r.Headers["Range"] != null) Updates.CancelCurrentOperation();
			};

			// ThrowsAnyAsync also accepts derived types such as TaskCanceledException.
			await Assert.ThrowsAnyAsync<OperationCanceledException>(Install);

			Assert.Equal(GameUpdateState.NoAction, Updates.State);
			Assert.False(_branch.CheckIsGameInstalled());
			// EnumerateFileSystemEntries throws on a missing folder, so this also requires the
			// install folder to still exist, empty.
			Assert.Empty(Directory.EnumerateFileSystemEntries(InstallDir));
			Assert.False(_branch.IsInInstallationProgress);
		}

		[Fact]
		public async Task ResumeFinishesAnInterruptedDownload()
		{
			Publish("1.0.0.1", 1024 * 1024);
			var package = Path.Combine(_server.FilesDirectory, "games", "1.0.0.1.zip");
			var ranges = 0;
			// Ranged requests are counted with Interlocked because they may arrive on several
			// threads; the fourth one triggers the move.
			_server.Server.RequestReceived += r =>
			{
				// The package goes away after a few chunks, and the download fails.
				if (r.Headers["Range"] != null && Interlocked.Increment(ref ranges) == 4) File.Move(package, package + ".away");
			};

			await Assert.ThrowsAnyAsync<Exception>(Install);
			// A failed download leaves the state at DownloadError and keeps the branch marked as
			// installing, which ResumeInstallation picks up.
			Assert.Equal(GameUpdateState.DownloadError, Updates.State);
			Assert.True(_branch.IsInInstallationProgress);
			File.Move(package + ".away", package);
			// A full download of a zip over 1 MiB needs at least 16 requests of 64 KiB. So 15 or
			// fewer after resume means data kept from the failed run was used.
			var rangesBeforeResume = ranges;

			await Updates.ResumeInstallation();

			Assert.Equal("1.0.0.1", _branch.GameVersion.ToString());
			Assert.False(_branch.IsInInstallationProgress);
			// The chunks already on disk are not fetched again.
			Assert.InRange(ranges - rangesBeforeResume, 1, 1024 * 1024 / (64 * 1024) - 1);
		}

		[Fact]
		public async Task PlayStartsTheGameAfterTheSessionAndQueueAndTheExitCodeReachesTheClosedEvent()
		{
			Publish("1.0.0.1");
			await Install();
			// Written next to the installed executable; the closed event below is expected to
			// carry this value, 3.
			File.WriteAllText(Path.Combine(ExeDir, "ExitCode"), "3");
			var closed = new TaskCompletionSource<int>();
			// The exit code reaches the test only through the game service's closed event.
			_branch.GameService.OnGameClosedAsync += info =>
			{
				closed.TrySetResult(info.ExitCode);
				return Task.CompletedTask;
			};

			// The game is not owned until the server grants it: no session, no start.
			await Assert.ThrowsAnyAsync<Exception>(Updates.ResumeInstallation);
			// After the refused start the branch stays ReadyToGame, and no LastRun file was
			// written next to the executable.
			Assert.Equal(Eft.Launcher.Services.GameService.GameState.ReadyToGame, _branch.GameState);
			Assert.False(File.Exists(Path.Combine(ExeDir, "LastRun")));

			// The session is queued behind other players: the game starts once the queue channel says so.
			_server.Server.GrantGame();
			await Updates.ResumeInstallation();

			// The start went through exactly one connection to the queue channel.
			Assert.Equal(1, _server.Server.QueueConnections);
			Assert.Equal(3, await Within(closed.Task));
			// LastRun holds a single line, the arguments, which starts with the session token.
			Assert.StartsWith("-token=", File.ReadAllLines(Path.Combine(ExeDir, "LastRun")).Single());
		}
	}
}
