using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Eft.Launcher.Logging;
using Eft.Launcher.Network.Http;
using Eft.Launcher.Services;
using Eft.Launcher.Services.ClientLogs;
using Eft.Launcher.Services.SettingsService;
using Microsoft.Extensions.Logging;

namespace Eft.Launcher.Base.Services.ClientLogs
{
    /// <summary>
    /// Sends the launcher's log files of the last day and the branch's latest game log folder, zipped, to the
    /// branch's logs address. The log options are read when logs are sent (the logging setup registers them).
    /// </summary>
    public class ClientLogService : IClientLogService, IService
    {
        public const string LogsFilePart = "logs";
        private static readonly TimeSpan Freshness = TimeSpan.FromDays(1);

        private readonly Lazy<LogOptions> _logOptions;
        private readonly ILogger _logger;
        private readonly HttpClient _httpClient;

        public ClientLogService(IHttpClientBuilder httpClientBuilder, Lazy<LogOptions> logOptions, ILogger<ClientLogService> logger)
        {
            _logOptions = logOptions;
            _logger = logger;
            _httpClient = httpClientBuilder
                .AddExceptionHandling(true)
                .AddRequestMetadata(true, true, true)
                .AddAuthentication()
                .AddLogging<ClientLogService>()
                .Build();
        }

        /// <summary>
        /// Nothing runs in the background: logs are sent only when asked.
        /// </summary>
        public void OnAwake()
        {
        }

        public void OnStop()
        {
        }

        public async Task SendLastLogsAsync(Branch branch)
        {
            var zip = new MemoryStream();
            using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
            {
                AddFiles(archive, _logOptions.Value.FileLogOptions.LogsDirectory, "launcher");
                // A game that is not installed has no root folder and no logs.
                var gameRoot = branch.GetGameRootDir();
                var gameLogs = gameRoot == null ? null : Path.Combine(gameRoot, "Logs");
                var latest = gameLogs != null && Directory.Exists(gameLogs) ? Directory.EnumerateDirectories(gameLogs).OrderBy(Directory.GetCreationTimeUtc).LastOrDefault() : null;
                if (latest != null)
                    AddFiles(archive, latest, "game");
            }
            zip.Position = 0;

            using (var content = new MultipartFormDataContent())
            {
                content.Add(new StreamContent(zip), LogsFilePart, $"{branch.Game.Name}.{branch.Name}.logs.zip");
                using (var response = await _httpClient.PostAsync(branch.LogsUri, content))
                    _logger.LogInformation("Logs sent to {Uri}: {Status}", branch.LogsUri, (int)response.StatusCode);
            }
        }

        /// <summary>
        /// Files written to within the last day; a log still open for writing is read too.
        /// </summary>
        private static void AddFiles(ZipArchive archive, string dir, string folder)
        {
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir))
                return;
            foreach (var file in Directory.EnumerateFiles(dir).Where(f => DateTime.UtcNow - File.GetLastWriteTimeUtc(f) < Freshness))
            {
                using (var input = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (var output = archive.CreateEntry(folder + "/" + Path.GetFileName(file)).Open())
                    input.CopyTo(output);
            }
        }
    }
}
