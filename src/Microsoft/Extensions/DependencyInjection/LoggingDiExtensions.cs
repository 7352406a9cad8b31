/*
 * Routes Microsoft.Extensions.Logging to Serilog. A LogOptions singleton holds the logs directory,
 * and the logging builder's minimum level is Debug. The provider is registered as a factory, so
 * the Serilog logger is built from the container on first resolution; that is how the enrichers
 * get launcher metadata and settings.
 */
using System;
using System.IO;
using Eft.Launcher.Logging;
using Eft.Launcher.Services.SettingsService;
using Eft.Launcher.Services.UpdateServices;
using Microsoft.Extensions.Logging;
using Serilog;
using Serilog.Extensions.Logging;

// ReSharper disable once CheckNamespace
namespace Microsoft.Extensions.DependencyInjection {
    public static class LoggingDiExtensions {
        public const string LogFileName = "launcher.log";

        /// <summary>
        /// In "lj", strings inside the message render unquoted and structured values render as
        /// JSON. The bracketed fields come from enrichers and log scopes.
        /// </summary>
        private const string FileOutputTemplate =
            "{Timestamp:yyyy-MM-dd HH:mm:ss.fff} [{Level:u3}] [{ThreadName}] [{Version}] [{AuthProvider}] [{ProductId} {Branch}] [{AccountId} {AccountEmail}] [{MultichannelDownloaderContext}] {SourceContext}: {Message:lj}{NewLine}{Exception}";

        /// <summary>
        /// Microsoft.Extensions.Logging over Serilog: the console (without file-only entries) and a file in the logs
        /// directory, both enriched with thread, launcher version, auth provider, branch and account.
        /// </summary>
        public static IServiceCollection AddLauncherLogging(this IServiceCollection services, string logsDirectory) {
            var logOptions = new LogOptions { FileLogOptions = { LogsDirectory = logsDirectory } };
            return services
                .AddSingleton(logOptions)
                .AddLogging(builder => builder.SetMinimumLevel(LogLevel.Debug))
                .AddSingleton<ILoggerProvider>(sp => new SerilogLoggerProvider(CreateLogger(sp, logOptions), true));
        }

        private static Serilog.ILogger CreateLogger(IServiceProvider sp, LogOptions logOptions) {
            // Debug here matches the logging builder's minimum level, so Debug entries reach both
            // sinks.
            return new LoggerConfiguration()
                .MinimumLevel.Debug()
                .Enrich.With(new ThreadInfoEnricher())
                .Enrich.With(new LauncherVersionEnricher(sp.GetRequiredService<ILauncherMetadata>()))
                .Enrich.With(new AuthProviderNameEnricher())
                .Enrich.With(new BranchEnricher(sp.GetRequiredService<Lazy<ISettingsService>>()))
                .Enrich.With(new AccountEnricher(sp.GetRequiredService<Lazy<ISettingsService>>()))
                .WriteTo.Logger(console => console
                    .Filter.ByExcluding(e => e.Properties.ContainsKey(PriteRix.Logging.LoggingExtensions.FileOnlyProperty))
                    .WriteTo.Console(new ConsoleLogFormatter()))
                .WriteTo.File(Path.Combine(logOptions.FileLogOptions.LogsDirectory, LogFileName),
                    outputTemplate: FileOutputTemplate, shared: true, flushToDiskInterval: TimeSpan.FromSeconds(1))
                .CreateLogger();
        }
    }
}
