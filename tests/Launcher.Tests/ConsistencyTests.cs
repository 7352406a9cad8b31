/*
 * Tests the three consistency checks the container registers: installed game files against their
 * consistency info, a downloaded package against its MD5, and the chunks of a downloaded file
 * against metadata fetched from a mirror. The constructor builds the container over a minimal
 * settings file, with SettingsTests.FakeBranchServices replacing the per-branch services.
 * InstalledBranch applies one game with a freshly named default branch rooted under the temporary
 * folder, and records that branch so Dispose can delete its uninstall registry key before
 * disposing the container and removing the folder. Files are written through Write, content comes
 * from a seeded Random so the same seed gives the same bytes, and Sum gives the byte sum used as
 * the checksum in the consistency file.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Eft.Launcher.Services.BackendService;
using Eft.Launcher.Services.GameService;
using Eft.Launcher.Services.SettingsService;
using Eft.Launcher.Services.UpdateServices;
using Jalmetra.Network.MultichannelDownloading;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using Moq;
using Newtonsoft.Json.Linq;
using PriteRix.ConsistencyControl;
using PriteRix.Downloading;
using PriteRix.Services.BackendService;
using PriteRix.Services.GameService;
using PriteRix.Services.UpdateServices;
using Xunit;

namespace Launcher.Tests
{
	/// <summary>
	/// The consistency checks as the composition root joins them: installed files, downloaded packages (MD5) and
	/// downloaded chunks (metadata from a stand-in mirror). The per-branch services are mocks.
	/// </summary>
	public sealed class ConsistencyTests : IDisposable
	{
		private readonly string _dir = Path.Combine(Path.GetTempPath(), "consistency-" + Guid.NewGuid().ToString("N"));
		private readonly ServiceProvider _services;

		public ConsistencyTests()
		{
			Directory.CreateDirectory(_dir);
			var settingsFile = Write("settings.json", new JObject { ["schemaVersion"] = 1, ["gameExecutable"] = "Game.exe" }.ToString());
			// The settings name only the schema version and the executable, Game.exe, which the
			// installed-file checks look for in the game root.
			_services = SettingsTests.FakeBranchServices(new ServiceCollection().AddLauncherServices(settingsFile)).BuildLauncherServiceProvider();
		}

		public void Dispose()
		{
			// Only set when a test called InstalledBranch; the uninstall subkey is removed first,
			// without throwing if it is missing.
			if (_branch != null)
				Registry.LocalMachine.DeleteSubKeyTree(_branch.GetGameUninstallSubKey(), false);
			_services.Dispose();
			try { Directory.Delete(_dir, true); } catch (IOException) { }
		}

		/// <summary>
		/// Creates any parent folders first. A byte array is written as raw bytes and anything else
		/// is cast to string, so other types throw.
		/// </summary>
		private string Write(string name, object content)
		{
			var path = Path.Combine(_dir, name);
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			if (content is byte[] bytes)
				File.WriteAllBytes(path, bytes);
			else
				File.WriteAllText(path, (string)content);
			return path;
		}

		/// <summary>
		/// The same length and seed give the same bytes in a run, so a test can rewrite a file
		/// after changing a single byte.
		/// </summary>
		private static byte[] Random(int length, int seed)
		{
			var bytes = new byte[length];
			new Random(seed).NextBytes(bytes);
			return bytes;
		}

		/// <summary>
		/// Adds the bytes as an int that wraps instead of throwing. A 5000-byte file sums to at
		/// most 5000 × 255 = 1,275,000, so wrapping only matters beyond about 8.4 million bytes.
		/// </summary>
		private static int Sum(byte[] bytes) => bytes.Aggregate(0, (sum, b) => unchecked(sum + b));

		private Branch _branch;

		/// <summary>The selected branch, installed in the folder "game".</summary>
		private Branch InstalledBranch()
		{
			var settings = _services.GetRequiredService<ISettingsService>();
			// A new name on each call, so a branch never repeats one applied before.
			var branchName = "b" + Guid.NewGuid().ToString("N");
			settings.ApplyGames(new[]
			{
				new GameDto
				{
					Name = Game.DefaultGameName, SelectedBranchName = branchName,
					Branches = new[] { new BranchDto { GameName = Game.DefaultGameName, Name = branchName, IsDefault = true, IsActive = true, SiteUri = new Uri("http://127.0.0.1/") } }
				}
			});
			_branch = settings.SelectedBranch;
			// The game root is the game folder under the temporary folder; the tests write the
			// game's files there.
			_branch.SetGameRootDir(Path.Combine(_dir, "game"));
			return _branch;
		}

		[Fact]
		public void A_quick_and_a_full_check_of_an_installed_game_report_changed_and_missing_files()
		{
			var branch = InstalledBranch();
			var checker = _services.GetRequiredService<IConsistencyChecker>();
			var normal = Random(5000, 1);
			var critical = Random(3000, 2);
			// A game executable without the resource: the info comes from the file beside it.
			Write("game/Game.exe", "a plain stand-in for the game executable");
			Write("game/data/normal.bin", normal);
			Write("game/data/critical.bin", critical);
			// Size 10 is the length of "not summed"; its checksum is 0, yet no check below reports
			// the file while it exists, so only its size and presence count.
			Write("game/readme.txt", "not summed");
			Write("game/" + ConsistencyInfo.FileName, new JObject
			{
				["Entries"] = new JArray(
					new JObject { ["Path"] = "data/normal.bin", ["Size"] = normal.Length, ["Checksum"] = Sum(normal) },
					new JObject { ["Path"] = "data/critical.bin", ["Size"] = critical.Length, ["IsCritical"] = true, ["Checksum"] = Sum(critical) },
					new JObject { ["Path"] = "readme.txt", ["Size"] = 10, ["Checksum"] = 0 })
			}.ToString());

			Assert.True(checker.Check(branch, ConsistencyCheckingMode.Quick, null).IsSuccess);
			var progress = new System.Collections.Generic.List<(int, int)>();
			var full = checker.Check(branch, ConsistencyCheckingMode.Full, p => progress.Add(p));
			Assert.True(full.IsSuccess && full.IsFullCheck);
			// One pair per listed entry, counting from zero up to 2 out of 3.
			Assert.Equal(new[] { (0, 3), (1, 3), (2, 3) }, progress);

			// A changed byte of the same size: only the full check sums a non-critical file.
			normal[100] ^= 0x01;
			Write("game/data/normal.bin", normal);
			Assert.True(checker.Check(branch, ConsistencyCheckingMode.Quick, null).IsSuccess);
			Assert.Equal(new[] { "data/normal.bin" }, checker.Check(branch, ConsistencyCheckingMode.FullChecking, null).BrokenFiles);

			// The critical file's content is checked even in quick mode, and a missing file is
			// reported too, in the order the entries are listed.
			critical[0] ^= 0x01;
			Write("game/data/critical.bin", critical);
			File.Delete(Path.Combine(_dir, "game/readme.txt"));
			var quick = checker.Check(branch, ConsistencyCheckingMode.Quick, null);
			Assert.False(quick.IsSuccess);
			Assert.Equal(new[] { "data/critical.bin", "readme.txt" }, quick.BrokenFiles);
			// SkipChecking reports success even though two files are broken.
			Assert.True(checker.Check(branch, ConsistencyCheckingMode.SkipChecking, null).IsSuccess);

			// Neither a resource in the executable nor the file: a failure without broken files.
			File.Delete(Path.Combine(_dir, "game", ConsistencyInfo.FileName));
			var unreadable = checker.Check(branch, ConsistencyCheckingMode.Full, null);
			Assert.False(unreadable.IsSuccess);
			Assert.Empty(unreadable.BrokenFiles);
		}

		[Fact]
		public void The_consistency_info_is_read_from_the_executables_resource_first()
		{
			var branch = InstalledBranch();
			var checker = _services.GetRequiredService<IConsistencyChecker>();
			// Data/Consistency/make_game_exe.py made this executable: version 1.2.3.4, its info lists readme.txt.
			Directory.CreateDirectory(Path.Combine(_dir, "game"));
			// The executable copied from the test data carries its own consistency info, while the
			// file beside it lists no entries.
			File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "Consistency", "Game.exe"), Path.Combine(_dir, "game", "Game.exe"));
			Write("game/readme.txt", "installed game file\n");
			Write("game/" + ConsistencyInfo.FileName, "{\"Entries\":[]}");

			// The only entry comes from the executable, so its resource takes precedence over the
			// file.
			Assert.Equal("readme.txt", checker.ReadConsistencyInfo(branch).Entries.Single().Path);
			Assert.True(checker.Check(branch, ConsistencyCheckingMode.Quick, null).IsSuccess);
			// Changing one letter's case keeps the length, yet the quick check reports the file,
			// so this entry's content is compared in quick mode.
			Write("game/readme.txt", "installed game File\n");
			Assert.Equal(new[] { "readme.txt" }, checker.Check(branch, ConsistencyCheckingMode.Quick, null).BrokenFiles);
		}

		[Fact]
		public void A_downloaded_package_is_checked_against_its_MD5()
		{
			var package = Random(100000, 3);
			var path = Write("package.bsgp", package);
			// BitConverter gives uppercase hex pairs joined by dashes; removing the dashes leaves
			// the 32-digit hash.
			var md5 = BitConverter.ToString(System.Security.Cryptography.MD5.Create().ComputeHash(package)).Replace("-", "");
			var service = _services.GetRequiredService<IConsistencyControlService>();

			service.EnsureConsistencyByHash(path, md5, null, CancellationToken.None);
			// The lowercase form is accepted too, so the hash comparison ignores case.
			Assert.True(service.CheckHash(path, md5.ToLowerInvariant(), null, CancellationToken.None));

			package[5000] ^= 1;
			Write("package.bsgp", package);
			// After one changed byte the check throws, and the exception names the file that
			// failed.
			var error = Assert.Throws<ConsistencyControlServiceException>(() => service.EnsureConsistencyByHash(path, md5, null, CancellationToken.None));
			Assert.Equal(path, error.FilePath);
		}

		[Fact]
		public void The_chunks_of_a_downloaded_file_are_checked_against_its_metadata()
		{
			const int chunkSize = 4096;
			// The chunk size is set on the options before the checker is resolved; with 4096, the
			// 20,580-byte content below spans six chunks, 0 to 5, the last holding 100 bytes.
			_services.GetRequiredService<MultichannelDownloaderOptions>().ChunkSize = chunkSize;
			var checker = _services.GetRequiredService<IMcdConsistencyChecker>();
			// Disposed at the end of the test, which stops this second server.
			using var mirror = new StandInServerFixture();
			var content = Random(chunkSize * 5 + 100, 4);
			mirror.AddFile("files/game.bin", content);
			// The first mirror is down; the checker goes on to the next.
			var channels = new[]
			{
				new ChannelSettings { Endpoint = new Uri("http://127.0.0.1:1/") },
				new ChannelSettings { Endpoint = mirror.BaseUri }
			};

			var downloaded = Write("game.bin", content);
			Assert.Empty(checker.GetCorruptedChunks(downloaded, "files/game.bin", channels));

			// Byte 2 × 4096 + 7 = 8199 lies in chunk 2, the only chunk reported.
			content[chunkSize * 2 + 7] ^= 0x10;
			Write("game.bin", content);
			Assert.Equal(new[] { 2 }, checker.GetCorruptedChunks(downloaded, "files/game.bin", channels));

			// A truncated file reports every chunk it lacks, not only the first.
			Write("game.bin", content.Take(chunkSize + 10).ToArray());
			Assert.Equal(new[] { 1, 2, 3, 4, 5 }, checker.GetCorruptedChunks(downloaded, "files/game.bin", channels));
		}
	}
}
