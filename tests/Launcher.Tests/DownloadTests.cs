/*
 * Exercises the multichannel downloader and the branch download manager through the launcher's
 * real service container, serving seeded random files from two local HTTP mirrors that share one
 * files directory. The constructor writes a settings file naming both mirrors as channels and
 * replaces every branch-level service factory except downloads with a Moq object. It then shrinks
 * the chunk size so that a few hundred kilobytes span many chunks. Each Range header either mirror
 * receives is queued in _ranges, and the tests count these to learn how many chunks were really
 * fetched. The update-service mock answers the download-error retry question with yes only the
 * first time, and it runs _onDownloadError before answering so that a test can act while the
 * manager waits.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Eft.Launcher;
using Eft.Launcher.Services.BackendService;
using Eft.Launcher.Services.BugReportService;
using Eft.Launcher.Services.GameService;
using Eft.Launcher.Services.SettingsService;
using Eft.Launcher.Services.SiteCommunicationService;
using Eft.Launcher.Services.UpdateServices;
using Jalmetra.Network.MultichannelDownloading;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Moq;
using PriteRix.Downloading;
using PriteRix.Services.BackendService;
using PriteRix.Services.BugReportService;
using PriteRix.Services.GameService;
using PriteRix.Services.SiteCommunication;
using PriteRix.Services.UpdateServices;
using StandIn;
using Xunit;

namespace Launcher.Tests
{
	/// <summary>
	/// The multichannel downloader as the composition root builds it, against stand-in mirrors on loopback.
	/// </summary>
	public sealed class DownloadTests : IDisposable
	{
		/// <summary>
		/// Matches the handler's signature so the Moq callback can assign the ref retry flag, which
		/// an Action or Func cannot declare.
		/// </summary>
		private delegate void OnDownloadError(Exception exception, ref bool retry);

		/// <summary>
		/// 64 KiB per chunk; file sizes below are multiples of it. For example, 10 * ChunkSize +
		/// 123 bytes is 11 chunks: ten full ones and one of 123 bytes.
		/// </summary>
		private const int ChunkSize = 64 * 1024;

		private readonly StandInServerFixture _mirror = new StandInServerFixture();
		/// <summary>
		/// A second server over the fixture's files directory, so a file added through _mirror is
		/// served by both mirrors.
		/// </summary>
		private readonly StandInServer _secondMirror;
		private readonly ServiceProvider _services;
		/// <summary>
		/// A fresh directory per test instance holds the settings file, the downloads and the
		/// launcher's temp folder, so tests do not see each other's files.
		/// </summary>
		private readonly string _workDir = Path.Combine(Path.GetTempPath(), "dl-" + Guid.NewGuid().ToString("N"));
		/// <summary>
		/// Concurrent because the servers raise RequestReceived on their own threads while the test
		/// reads the count.
		/// </summary>
		private readonly ConcurrentQueue<string> _ranges = new ConcurrentQueue<string>();
		private readonly Mock<IGameService> _gameService = new Mock<IGameService>();
		/// <summary>
		/// Counts the handler's retry questions; only the first one is answered with retry = true.
		/// </summary>
		private int _retryQuestions;
		/// <summary>
		/// Runs inside the retry handler on the thread that reports the error, before the answer is
		/// given.
		/// </summary>
		private Action _onDownloadError;

		public DownloadTests()
		{
			Directory.CreateDirectory(_workDir);
			_secondMirror = new StandInServer(0, _mirror.FilesDirectory);
			_secondMirror.Start();
			foreach (var server in new[] { _mirror.Server, _secondMirror })
				server.RequestReceived += r => { if (r.Headers["Range"] != null) _ranges.Enqueue(r.Headers["Range"]); };
			var settingsFile = Path.Combine(_workDir, "settings.json");
			// Each mirror becomes one channel entry whose endpoint is Channel(m).Endpoint, that is
			// the accepted scheme plus the mirror's host and port.
			File.WriteAllText(settingsFile, "{\"schemaVersion\": 1, \"launcherTempDir\": \"Temp\", \"gamesRootDir\": \"Games\", \"gameExecutable\": \"Game.exe\", \"channels\": [" +
				string.Join(",", new[] { _mirror.BaseUri, _secondMirror.BaseUri }.Select(m => $"{{\"endpoint\": \"{Channel(m).Endpoint}\"}}")) + "]}");
			var services = new ServiceCollection().AddLauncherServices(settingsFile);
			// The branch's own services other than downloads are fakes; its update service answers the retry question once with yes.
			var updateService = new Mock<IGameUpdateService>();
			// As<> adds the handler interface to the same mock object, so the object the
			// update-service factory returns also answers OnDownloadError.
			updateService.As<IDownloadManagementHandler>().Setup(h => h.OnDownloadError(It.IsAny<Exception>(), ref It.Ref<bool>.IsAny))
				.Callback(new OnDownloadError((Exception e, ref bool retry) => { _onDownloadError?.Invoke(); retry = ++_retryQuestions == 1; }));
			// Moq's LINQ setup: the factory returns this one object for any branch.
			Fake<IGameUpdateServiceFactory>(services, f => f.CreateGameUpdateService(It.IsAny<Branch>()) == updateService.Object);
			Fake<IGameServiceFactory>(services, f => f.CreateGameService(It.IsAny<Branch>()) == _gameService.Object);
			Fake<IGameBackendServiceFactory>(services, f => f.CreateGameBackendService(It.IsAny<Branch>()) == Mock.Of<IGameBackendService>());
			Fake<IBugReportServiceFactory>(services, f => f.CreateBugReportService(It.IsAny<Branch>()) == Mock.Of<IBugReportService>());
			Fake<ISiteCommunicationServiceFactory>(services, f => f.CreateSiteCommunicationService(It.IsAny<Branch>()) == Mock.Of<ISiteCommunicationService>());
			_services = services.BuildLauncherServiceProvider();
			// Options are changed on the resolved instance after the container is built and before
			// any downloader is created.
			var options = _services.GetRequiredService<MultichannelDownloaderOptions>();
			options.ChunkSize = ChunkSize;
			options.ProgressIntervalMs = 20;
		}

		public void Dispose()
		{
			// The container is disposed before the servers so that nothing it owns still talks to
			// them. Failure to delete a file that is still open is ignored rather than failing the
			// test.
			_services.Dispose();
			_secondMirror.Dispose();
			_mirror.Dispose();
			try { Directory.Delete(_workDir, true); } catch (IOException) { }
		}

		/// <summary>
		/// Registers Mock.Of(setup) as a singleton; the expression's == clauses become the mock's
		/// return values.
		/// </summary>
		private static void Fake<T>(IServiceCollection services, System.Linq.Expressions.Expression<Func<T, bool>> setup) where T : class =>
			services.AddSingleton(Mock.Of(setup));

		/// <summary>
		/// Applies one game "g1" with a single default, active branch whose site is the first
		/// mirror, then returns the Branch object the settings service built from it.
		/// </summary>
		private Branch Branch(string name = "live")
		{
			var settings = _services.GetRequiredService<ISettingsService>();
			settings.ApplyGames(new[] { new GameDto { Name = "g1", Branches = new[] { new BranchDto { GameName = "g1", Name = name, IsDefault = true, IsActive = true, SiteUri = _mirror.BaseUri } } } });
			return settings.Games.Single().Branches.Single(b => b.Name == name);
		}

		/// <summary>The accepted channel scheme (the token StringTable gives) in front of a mirror's host and port.</summary>
		private static ChannelSettings Channel(Uri mirror) =>
			new ChannelSettings { Endpoint = new Uri(StringTable.grq(6284) + "://" + mirror.Authority + "/") };

		/// <summary>
		/// Goes through the container's factory, so the downloader is built exactly as the launcher
		/// builds it, with one channel per mirror.
		/// </summary>
		private IMultichannelDownloader Downloader(params Uri[] mirrors) =>
			_services.GetRequiredService<IMultichannelDownloaderFactory>().Create(mirrors.Select(Channel).ToArray());

		/// <summary>A channel provider over the given channels, built as the downloader factory builds it.</summary>
		private IChannelProvider Provider(IChannelMonitor monitor, params ChannelSettings[] settings)
		{
			var context = new MultichannelDownloaderContext(0, _services.GetRequiredService<ILogger<DownloadTests>>());
			// Each channel is created by the container's channel factory over the shared context
			// before the provider is assembled.
			var channels = settings.Select(c => _services.GetRequiredService<IChannelFactory>().CreateChannel(c, context)).ToArray();
			return _services.GetRequiredService<IChannelProviderFactory>().Create(monitor, channels, context);
		}

		private byte[] AddFile(string name, int length)
		{
			var data = new byte[length];
			// Seeding with the length makes the content reproducible. The returned array is what
			// the downloaded file must equal.
			new Random(length).NextBytes(data);
			_mirror.AddFile(name, data);
			return data;
		}

		private static Uri DeadMirror()
		{
			// Binding to port 0 obtains a free loopback port. Once the probe stops, nothing
			// listens there, so connections to this mirror fail.
			var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			var port = ((IPEndPoint)probe.LocalEndpoint).Port;
			probe.Stop();
			return new Uri($"http://127.0.0.1:{port}/");
		}

		[Fact]
		public async Task FileOverTwoMirrorsArrivesWholeWithProgressReachingItsTotal()
		{
			var data = AddFile("game/package.bin", 10 * ChunkSize + 123);
			var destination = Path.Combine(_workDir, "package.bin");
			long done = 0, total = 0;

			using (var downloader = Downloader(_mirror.BaseUri, _secondMirror.BaseUri))
			{
				// The size comes from the mirrors before any chunk is fetched.
				Assert.Equal(data.Length, await downloader.GetFileSizeAsync("game/package.bin"));
				await downloader.DownloadAsync("game/package.bin", destination, (d, t) => { done = d; total = t; }, tryUseMetadata: true);
			}

			Assert.Equal(data, File.ReadAllBytes(destination));
			Assert.Equal(data.Length, done);
			Assert.Equal(data.Length, total);
			// Eleven Range requests, one per chunk, shared between both mirrors. The size query
			// and the absent metadata add none.
			Assert.Equal(11, _ranges.Count);
		}

		[Fact]
		public async Task StoppedDownloadResumesWithOnlyTheMissingChunks()
		{
			var data = AddFile("resume.bin", 16 * ChunkSize);
			var destination = Path.Combine(_workDir, "resume.bin");
			// With one channel, chunks are fetched one at a time, so cancellation lands partway
			// through the file.
			_services.GetRequiredService<MultichannelDownloaderOptions>().SimultaneouslyUsedChannelsLimit = 1;
			var stop = new CancellationTokenSource();
			// This handler runs after the constructor's enqueue handler, so the token is cancelled
			// once the eighth Range request has been recorded.
			_mirror.Server.RequestReceived += r => { if (_ranges.Count >= 8) stop.Cancel(); };
			using (var downloader = Downloader(_mirror.BaseUri))
				await Assert.ThrowsAnyAsync<OperationCanceledException>(() => downloader.DownloadAsync("resume.bin", destination, null, false, stop.Token));

			// The resume record after the payload: one flag bit per chunk from byte 41.
			var partial = File.ReadAllBytes(destination);
			// The payload plus the 41-byte record head plus 2 flag bytes: 16 chunks need 16 bits,
			// which is 2 bytes.
			Assert.Equal(data.Length + 41 + 2, partial.Length);
			// Counts the set bits, one for each chunk recorded as done.
			var flagged = partial.Skip(data.Length + 41).Sum(b => Convert.ToString(b, 2).Count(c => c == '1'));
			// At least one chunk finished and at least one is still missing, so the file is truly
			// partial.
			Assert.InRange(flagged, 1, 15);

			// Clears the first run's ranges so that the next count covers only the resumed
			// download.
			while (_ranges.TryDequeue(out _)) { }
			using (var downloader = Downloader(_mirror.BaseUri))
				await downloader.DownloadAsync("resume.bin", destination);

			// Exactly the chunks not flagged are fetched again. For example, 9 flagged chunks give
			// 7 requests.
			Assert.Equal(16 - flagged, _ranges.Count);
			Assert.Equal(data, File.ReadAllBytes(destination));
		}

		[Fact]
		public async Task FailingMirrorIsDroppedAndTheOtherFinishes()
		{
			var data = AddFile("failover.bin", 6 * ChunkSize);
			var destination = Path.Combine(_workDir, "failover.bin");

			// The dead mirror is listed first; the download must still complete from the live one.
			using (var downloader = Downloader(DeadMirror(), _mirror.BaseUri))
				await downloader.DownloadAsync("failover.bin", destination);

			Assert.Equal(data, File.ReadAllBytes(destination));
		}

		[Fact]
		public async Task FileNoMirrorHasFailsWithTheDownloadersException()
		{
			using (var downloader = Downloader(_mirror.BaseUri, _secondMirror.BaseUri))
			{
				// Neither mirror has the file, so both the download and the size query fail with
				// the downloader's exception.
				await Assert.ThrowsAnyAsync<MultichannelDownloaderException>(() => downloader.DownloadAsync("missing.bin", Path.Combine(_workDir, "missing.bin")));
				await Assert.ThrowsAnyAsync<MultichannelDownloaderException>(() => downloader.GetFileSizeAsync("missing.bin"));
			}
		}

		[Fact]
		public async Task EmptyFilesAndUnusableMetadataStillDownload()
		{
			_mirror.AddFile("empty.bin", new byte[0]);
			var data = AddFile("odd.bin", 3 * ChunkSize);
			// Metadata for another chunk size, and one without checksums: neither may be used.
			_mirror.AddFile($"odd.bin.v4.metadata.{ChunkSize}", System.Text.Encoding.UTF8.GetBytes($"{{\"FleSize\":{data.Length},\"ChunkSize\":1000,\"Checksums\":[1]}}"));
			var other = AddFile("other.bin", 2 * ChunkSize);
			// This metadata has the right chunk size but no Checksums field.
			_mirror.AddFile($"other.bin.v4.metadata.{ChunkSize}", System.Text.Encoding.UTF8.GetBytes($"{{\"FleSize\":{other.Length},\"ChunkSize\":{ChunkSize}}}"));

			using (var downloader = Downloader(_mirror.BaseUri))
			using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30)))
			{
				await downloader.DownloadAsync("empty.bin", Path.Combine(_workDir, "empty.bin"), null, true, timeout.Token);
				await downloader.DownloadAsync("odd.bin", Path.Combine(_workDir, "odd.bin"), null, true, timeout.Token);
				await downloader.DownloadAsync("other.bin", Path.Combine(_workDir, "other.bin"), null, true, timeout.Token);
			}

			Assert.Equal(0, new FileInfo(Path.Combine(_workDir, "empty.bin")).Length);
			Assert.Equal(data, File.ReadAllBytes(Path.Combine(_workDir, "odd.bin")));
			Assert.Equal(other, File.ReadAllBytes(Path.Combine(_workDir, "other.bin")));
		}

		[Fact]
		public async Task GamePackageAndUpdateChainLandUnderTheManagersNames()
		{
			var package = AddFile("dist/package.bin", 3 * ChunkSize + 1);
			var first = AddFile("dist/u1.bin", ChunkSize / 2);
			var second = AddFile("dist/u2.bin", 2 * ChunkSize);
			var branch = Branch();
			var temp = _services.GetRequiredService<ISettingsService>().LauncherTempDir;
			// Ready to play before anything was downloaded: the temp folder does not exist yet.
			Assert.False(Directory.Exists(temp));
			_gameService.Raise(g => g.OnGameStateChanged += null, branch, GameState.NotInstalled, GameState.ReadyToGame);
			// Returns the default version when parsing fails.
			Func<string, JalmetraVersion> v = text => { JalmetraVersion.TryParse(text, out var version); return version; };
			long done = 0, total = 0;

			var packagePath = await branch.DownloadManagementService.DownloadTheGamePackageAsync(
				new GamePackageInfo { Version = v("1.2"), DownloadUri = "dist/package.bin" }, null, CancellationToken.None);
			var updatePaths = await branch.DownloadManagementService.DownloadTheGameUpdatesAsync(new[]
			{
				new GameUpdateInfo { FromVersion = v("1.2"), Version = v("1.3"), DownloadUri = "dist/u1.bin" },
				new GameUpdateInfo { FromVersion = v("1.3"), Version = v("1.4"), DownloadUri = "dist/u2.bin" }
			}, (d, t) => { done = d; total = t; }, CancellationToken.None);

			// The package is named game.branch.version.bsgp, and each update is named
			// game.branch.from-to.bsgu.
			Assert.Equal(Path.Combine(temp, "g1.live.1.2.bsgp"), packagePath);
			Assert.Equal(new[] { Path.Combine(temp, "g1.live.1.2-1.3.bsgu"), Path.Combine(temp, "g1.live.1.3-1.4.bsgu") }, updatePaths);
			Assert.Equal(package, File.ReadAllBytes(packagePath));
			Assert.Equal(first, File.ReadAllBytes(updatePaths[0]));
			Assert.Equal(second, File.ReadAllBytes(updatePaths[1]));
			// Progress covers only the update chain, since the package call passed no callback:
			// ChunkSize / 2 + 2 * ChunkSize = 32768 + 131072 = 163840.
			Assert.Equal(first.Length + second.Length, done);
			Assert.Equal(done, total);
			// Only the three downloads are in temp, so no resume or metadata files are left
			// behind.
			Assert.Equal(3, Directory.GetFiles(temp).Length);

			// Ready to play: this branch's downloads go, another branch's ("live2") stay.
			File.WriteAllText(Path.Combine(temp, "g1.live2.1.0.bsgp"), "other");
			_gameService.Raise(g => g.OnGameStateChanged += null, branch, GameState.NotInstalled, GameState.ReadyToGame);
			Assert.Equal(new[] { Path.Combine(temp, "g1.live2.1.0.bsgp") }, Directory.GetFiles(temp));
		}

		[Fact]
		public async Task FileNoMirrorHasAsksTheHandlerAndFailsWithTheDownloadersException()
		{
			var destination = Path.Combine(_workDir, "out", "missing.bin");
			// The destination's folder exists, so the failure can come only from the missing file.
			Directory.CreateDirectory(Path.GetDirectoryName(destination));

			await Assert.ThrowsAnyAsync<MultichannelDownloaderException>(() =>
				Branch().DownloadManagementService.DownloadFileAsync("missing.bin", destination, null));

			// Two questions: the first allowed one retry, and the second's no ended the download.
			Assert.Equal(2, _retryQuestions);
			// A failed download leaves no file at the destination.
			Assert.False(File.Exists(destination));
		}

		[Fact]
		public async Task PathIsDownloadedOnceWhileItsOwnerRetriesAndKeptWhenNotRedownloaded()
		{
			var destination = Path.Combine(_workDir, "late.bin");
			var manager = Branch().DownloadManagementService;
			var waiterStarted = new ManualResetEventSlim();
			Task waiter = null, third = null;
			byte[] data = null;
			// The owner's first attempt fails (the mirror lacks the file). While the owner is asked whether to retry, the
			// call that waited on that attempt has failed with it, the file appears and a third call comes.
			_onDownloadError = () =>
			{
				// The handler reads the field waiter, so it waits until the test has assigned it.
				waiterStarted.Wait(TimeSpan.FromSeconds(10));
				// WhenAny completes when waiter completes but does not throw its failure, so this
				// only waits, for at most 10 s.
				Task.WhenAny(waiter).Wait(TimeSpan.FromSeconds(10));
				data = AddFile("late.bin", ChunkSize / 2);
				// Started while the owner is still blocked in the handler and before the owner's
				// retry.
				third = manager.DownloadFileAsync("late.bin", destination, null);
				Task.WhenAny(third).Wait(TimeSpan.FromSeconds(10));
			};
			var owner = manager.DownloadFileAsync("late.bin", destination, null);
			waiter = manager.DownloadFileAsync("late.bin", destination, null);
			// Signalled only after waiter is assigned, so the handler never sees it null.
			waiterStarted.Set();

			await owner;
			await Assert.ThrowsAnyAsync<MultichannelDownloaderException>(() => waiter);
			Assert.Equal(data, File.ReadAllBytes(destination));
			// Across the owner's retry and the third call, the half-chunk file was fetched with a
			// single Range request.
			Assert.Single(_ranges);

			// Not redownloading keeps the file that is there.
			File.WriteAllText(destination, "kept");
			// The existing file is kept and no new Range request is made.
			await manager.DownloadFileAsync("late.bin", destination, null, false, false);
			Assert.Equal("kept", File.ReadAllText(destination));
			Assert.Single(_ranges);
		}

		[Fact]
		public void DisposedProviderWakesEveryBlockedWaiter()
		{
			using var provider = Provider(Mock.Of<IChannelMonitor>(), Channel(_mirror.BaseUri));
			// Takes the only channel, so every waiter below must block.
			Assert.True(provider.TryLeaseChannel(out _, "a.bin", this, false));
			var failures = new ConcurrentQueue<Exception>();
			var waiters = Enumerable.Range(0, 16).Select(_ => new Thread(() =>
			{
				try { provider.WaitForLeaseChannel(CancellationToken.None, "a.bin", this, false); }
				catch (Exception e) { failures.Enqueue(e); }
			}) { IsBackground = true }).ToArray();
			foreach (var waiter in waiters)
				waiter.Start();
			// Waits until all threads report WaitSleepJoin. The extra 200 ms gives each thread
			// time to reach the provider's wait, not merely an earlier lock.
			SpinWait.SpinUntil(() => waiters.All(w => (w.ThreadState & ThreadState.WaitSleepJoin) != 0), TimeSpan.FromSeconds(10));
			Thread.Sleep(200);

			provider.Dispose();

			// Every thread ends within 10 s, and each one ended with ObjectDisposedException.
			Assert.True(waiters.All(w => w.Join(TimeSpan.FromSeconds(10))));
			Assert.Equal(waiters.Length, failures.OfType<ObjectDisposedException>().Count());
		}

		[Fact]
		public void SpareLeasedAgainFromItsOwnRevokeIsGivenBackWhenTheThresholdIsRestored()
		{
			var monitor = new Mock<IChannelMonitor>();
			// The only channel is a spare, so the threshold event below applies to it.
			using var provider = Provider(monitor.Object, new ChannelSettings { Endpoint = Channel(_mirror.BaseUri).Endpoint, IsSpare = true });
			Assert.True(provider.TryLeaseChannel(out var first, "a.bin", this, false));
			// As a download session does, the freed channel is leased again from the revoke's own event.
			ILeasedChannel second = null;
			Action leaseAgain = null;
			// Unsubscribes before leasing so that the handler runs only once.
			leaseAgain = () => { provider.OnChannelForLeaseAppeared -= leaseAgain; provider.TryLeaseChannel(out second, "a.bin", this, false); };
			provider.OnChannelForLeaseAppeared += leaseAgain;
			// Freeing the lease raises OnChannelForLeaseAppeared synchronously; the NotNull check
			// right after depends on that.
			first.Dispose();
			Assert.NotNull(second);

			// The restored threshold takes the spare back even though it was leased again from
			// within its own release.
			monitor.Raise(m => m.OnSpareNodeActivationThresholdRestored += null);

			Assert.Equal(0, provider.LeasedChannelsCount);
			// The second lease is revoked, so using it throws.
			Assert.Throws<ChannelLeaseRevokedException>(() => second.IsBusy);
		}
	}
}
