/*
 * Drives the launcher's self-update service against a local server. The backend offers a distrib
 * whose version is one revision above, or equal to, the running launcher. The service checks for
 * it, downloads it into the launcher temp folder and verifies its hash. Offer serves the file and
 * sets the offered version, and the tests then inspect the file, the progress callback and the
 * request count.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Eft.Launcher;
using Eft.Launcher.Services.UpdateServices;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Launcher.Tests
{
	/// <summary>
	/// The launcher's own update as the composition root builds it: the distrib the stand-in backend names, downloaded
	/// over the stand-in mirror into the launcher temp folder.
	/// </summary>
	public class LauncherUpdateTests
	{
		/// <summary>
		/// 300000 bytes of a repeating pattern, each value (i * 7) cut to a byte.
		/// </summary>
		private static readonly byte[] Distrib = Enumerable.Range(0, 300000).Select(i => (byte)(i * 7)).ToArray();

		/// <summary>
		/// Offers the running version with its revision raised by versionStep, so 0 offers the same
		/// version.
		/// </summary>
		private static ILauncherUpdateService Offer(LauncherHarness h, int versionStep)
		{
			h.Stand.AddFile("launcher/Setup.exe", Distrib);
			var running = Version.Parse(h.Provider.GetRequiredService<ILauncherMetadata>().LauncherVersion.ToString());
			h.Server.LauncherPackage = (new Version(running.Major, running.Minor, running.Build, running.Revision + versionStep).ToString(), "launcher/Setup.exe");
			return h.Provider.GetRequiredService<ILauncherUpdateService>();
		}

		[Fact]
		public async Task NewerDistribIsDownloadedIntoTheTempFolderAndPassesItsHashCheck()
		{
			using (var h = new LauncherHarness())
			{
				var updates = Offer(h, 1);
				long done = 0;

				var file = await updates.DownloadUpdate(await updates.CheckForUpdate(), (d, t) => done = d);

				Assert.Equal(Path.Combine(h.Settings.LauncherTempDir, "Setup.exe"), file);
				Assert.Equal(Distrib, File.ReadAllBytes(file));
				// The last progress report covers the whole file.
				Assert.Equal(Distrib.Length, done);
			}
		}

		[Fact]
		public async Task DistribNotMatchingItsHashIsRefusedAndRemoved()
		{
			using (var h = new LauncherHarness())
			{
				var updates = Offer(h, 1);
				var distrib = await updates.CheckForUpdate();
				// The file changes after the backend gave its hash.
				h.Stand.AddFile("launcher/Setup.exe", Distrib.Select(b => (byte)~b).ToArray());

				var error = await Assert.ThrowsAsync<UpdateServiceException>(() => updates.DownloadUpdate(distrib, null));

				Assert.Equal(JalmetraExceptionCode.ErrorWhileGettingLauncherDistrib, error.JalmetraExceptionCode);
				// The refused file is deleted, which leaves the temp folder empty.
				Assert.Empty(Directory.GetFiles(h.Settings.LauncherTempDir));
			}
		}

		[Fact]
		public async Task SameVersionDownloadsNothing()
		{
			using (var h = new LauncherHarness())
			{
				var requests = 0;
				h.Server.RequestReceived += r => { if (r.Url.AbsolutePath.EndsWith("Setup.exe")) requests++; };

				Assert.Null(await Offer(h, 0).CheckForUpdate());
				// When there is no update, the distrib is never requested.
				Assert.Equal(0, requests);
			}
		}
	}
}
