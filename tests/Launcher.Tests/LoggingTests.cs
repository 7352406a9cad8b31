/*
 * Builds the launcher's services with mocked per-branch services, writes log lines through the
 * configured logger, and checks what reaches the console and the log file. Console output is
 * captured by swapping Console.Out and restored in finally, even when the test fails. The settings
 * supply the enrichment: selected game and branch, account id, masked login and thread name.
 */
using System;
using System.IO;
using System.Threading;
using Eft.Launcher.Logging;
using Eft.Launcher.Services.SettingsService;
using Jalmetra.Network.MultichannelDownloading;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using PriteRix.Logging;
using Xunit;

namespace Launcher.Tests
{
	/// <summary>
	/// The logging the composition root sets up: console and file, enriched from the settings.
	/// </summary>
	public sealed class LoggingTests : IDisposable
	{
		private readonly string _dir = Path.Combine(Path.GetTempPath(), "logging-" + Guid.NewGuid().ToString("N"));

		public void Dispose() => Directory.Delete(_dir, true);

		[Fact]
		public void LinesReachConsoleAndFileEnrichedAndFileOnlyScopeStaysOutOfTheConsole()
		{
			Directory.CreateDirectory(_dir);
			var settingsFile = Path.Combine(_dir, "settings.json");
			File.WriteAllText(settingsFile, new JObject { ["schemaVersion"] = 1, ["gameExecutable"] = "Game.exe", ["gamesRootDir"] = "Games" }.ToString());
			var console = new StringWriter();
			var previousOut = Console.Out;
			// Captures everything the console logger writes during the block.
			Console.SetOut(console);
			string logFile;
			try
			{
				using (var sp = SettingsTests.FakeBranchServices(new ServiceCollection().AddLauncherServices(settingsFile)).BuildLauncherServiceProvider())
				{
					var settings = sp.GetRequiredService<ISettingsService>();
					settings.ApplyGames(new[] { SettingsTests.Default(null) });
					settings.Account = new Account { Id = 4242 };
					settings.LoginOrEmail = "player@example.org";
					// Thread.Name can be set only once, so an existing name is kept and only an
					// unnamed thread gets one.
					Thread.CurrentThread.Name = Thread.CurrentThread.Name ?? "logging-test";

					var logger = sp.GetRequiredService<ILogger<LoggingTests>>();
					logger.LogInformation("Plain line {Number}", 7);
					// The console shows the exception's short type with an arrow prefix, while the
					// file has its full type name.
					logger.Exception(new InvalidOperationException("broken part"), "Caught {What}", "it");
					using (logger.FileOnlyScope())
						logger.LogInformation("Only in the file");
					// The downloader context with number 42 prefixes its lines with that number.
					new MultichannelDownloaderContext(42, logger).ContextLogger.LogInformation("Chunk line");
					// The path is taken inside the block, but the file is read only after the
					// provider is disposed.
					logFile = Path.Combine(sp.GetRequiredService<LogOptions>().FileLogOptions.LogsDirectory, LoggingDiExtensions.LogFileName);
				}
			}
			finally
			{
				Console.SetOut(previousOut);
			}

			var consoleText = console.ToString();
			Assert.Contains("V-INFO] Plain line 7", consoleText);
			Assert.Contains("V-ERROR] Caught \"it\"", consoleText);
			Assert.Contains("--> InvalidOperationException: broken part", consoleText);
			Assert.DoesNotContain("Only in the file", consoleText);

			var fileText = File.ReadAllText(logFile);
			Assert.Contains("Plain line 7", fileText);
			Assert.Contains("Only in the file", fileText);
			Assert.Contains("[" + Thread.CurrentThread.Name + "]", fileText);
			Assert.Contains("[" + Game.DefaultGameName + " " + Branch.DefaultBranchName + "]", fileText);
			// The 18-character login keeps its first and last letters, with 16 asterisks between
			// them.
			Assert.Contains("[4242 p****************g]", fileText);
			Assert.Contains("[Downloader #42] Launcher.Tests.LoggingTests: Chunk line", fileText);
			Assert.Contains("System.InvalidOperationException: broken part", fileText);
		}
	}
}
