/*
 * Registers the launcher's services, then builds and drives the container. AddLauncherServices
 * must run before BuildLauncherServiceProvider, which resolves every IService and calls OnAwake.
 * StopLauncherServices later calls OnStop on those registrations. Logging is registered first,
 * with its directory next to the settings file. Lazy<T> is served by a private subclass that
 * resolves T from the container on first use, so services can depend on each other lazily.
 */
using System;
using System.IO;
using System.Linq;
using Eft.Launcher.Base.Services.AuthService;
using Eft.Launcher.Base.Services.SettingsService;
using Eft.Launcher.Base.Services.UpdateServices;
using Eft.Launcher.Services.UpdateServices;
using Eft.Launcher.Services;
using PriteRix.Models.WsMessages;
using PriteRix.WebSockets;
using System.Net;
using Eft.Launcher;
using Eft.Launcher.Base.Network.Http;
using Eft.Launcher.Base.Services.ClientLogs;
using Eft.Launcher.Base.Services.CompressionService;
using Eft.Launcher.Base.Services.InformationCollectionService;
using Eft.Launcher.Network.Http;
using Eft.Launcher.Services.BackendService;
using Eft.Launcher.Services.CompressionService;
using Eft.Launcher.Services.InformationCollectionService;
using Microsoft.Extensions.DependencyInjection.Extensions;
using PriteRix.Json;
using PriteRix.Services.BackendService;
using PriteRix.Services.BugReportService;
using PriteRix.Services.SiteCommunication;
using PriteRix.Services.UpdateServices;
using PriteRix.Updating;
using PriteRix.Updating.Algorithms;
using PriteRix.Services.GameService;
using Jalmetra.Egs.Sdk.Platform;

// ReSharper disable once CheckNamespace
namespace Microsoft.Extensions.DependencyInjection {
    /// <summary>
    /// The composition root: the program (and every test) builds its container through these two methods.
    /// </summary>
    public static class LauncherDiExtensions {
        public static IServiceCollection AddLauncherServices(this IServiceCollection services, string settingsFilePath) {
            // A null path falls back to settings.json, resolved against the current directory, and
            // Logs is a sibling of that file.
            var settingsDirectory = Path.GetDirectoryName(Path.GetFullPath(settingsFilePath ?? "settings.json"));
            services.AddLauncherLogging(Path.Combine(settingsDirectory, "Logs"));
            // Open generic registration: any requested Lazy<T> is a LazyService<T>. Each consumer
            // gets its own Lazy, but T's lifetime still follows T's own registration.
            services.AddTransient(typeof(Lazy<>), typeof(LazyService<>));
            // Queue messages name their type without the "WsMessage" postfix; one retry after 3 s, as the older stack's defaults.
            services.AddWebSockets(b => b.WithNamespaces(typeof(QueueWaitingCompletedWsMessage).Namespace).WithPostfix("WsMessage")
                .WithReconnectionAttempts(new[] { 3000 }));
            // Same fallback as above, so the settings service and the logs directory agree on one
            // file.
            services.AddSettingsService(settingsFilePath ?? "settings.json");
            Jalmetra.Network.MultichannelDownloading.DiExtensions.AddMultichannelDownloading(services);
            services.AddSingleton<PriteRix.Utils.IFileManager, PriteRix.Utils.FileManager>();
            services.AddSingleton<PriteRix.Downloading.IDownloadManagementServiceFactory, PriteRix.Downloading.DownloadManagementServiceFactory>();
            services.AddSingleton<Eft.Launcher.Utils>();
            // The store SDK services are added to the container only when the store's arguments
            // are present.
            if (EgsArgs.IsEnabled) {
                // The store's sandbox and deployment come with the command line, the product and client with the shipped settings.
                var platform = SettingsService.ReadShippedSettings()["egsPlatform"].ToObject<EgsSdkPlatformOptions>();
                platform.SandboxId = EgsArgs.SandboxId;
                platform.DeploymentId = EgsArgs.DeploymentId;
                services.AddEgsSdk().WithPlatform(platform);
            }
            services.AddJsonSettings();
            services.AddFileCache();
            services.AddExtendedAddressesSwitcher();
            // One options instance is shared by every transient HttpClientBuilder.
            services.AddSingleton(new HttpClientBuilderOptions());
            services.AddTransient<IHttpClientBuilder, HttpClientBuilder>();
            // TryAdd keeps any CookieContainer registered before this call; otherwise one
            // singleton container is shared.
            services.TryAddSingleton<CookieContainer>();
            services.AddSingleton<ICaptchaHandler, UnsolvableCaptchaHandler>();
            services.AddSingleton<ILauncherBackendService, LauncherBackendService>();
            services.AddSingleton<IGameBackendServiceFactory, GameBackendServiceFactory>();
            services.AddSingleton<IInformationCollectionService, InformationCollectionService>();
            services.AddSingleton<ICompressionService, CompressionService>();
            services.AddSingleton<AppConfig>();
            services.AddSiteCommunication();
            services.AddBugReporting();
            services.AddClientLogService();
            // Both algorithms are registered under one interface. Resolving
            // IEnumerable<IPatchAlgorithm> yields both in this order, while resolving a single
            // IPatchAlgorithm yields the last one, BsDiffPatchAlgorithm.
            services.AddSingleton<IPatchAlgorithm, FastRsyncPatchAlgorithm>().AddSingleton<IPatchAlgorithm, BsDiffPatchAlgorithm>();
            PriteRix.ConsistencyControl.DiExtensions.AddConsistencyControl(services);
            services.AddAuthService();
            services.AddUpdateServices();
            services.AddSingleton<IGameServiceFactory, GameServiceFactory>();
            return services;
        }

        /// <summary>
        /// Builds the provider and wakes every IService; <see cref="StopLauncherServices"/> stops them at exit.
        /// </summary>
        public static ServiceProvider BuildLauncherServiceProvider(this IServiceCollection services) {
            var serviceProvider = services.BuildServiceProvider();
            // ToList creates every IService instance before the first OnAwake runs, so no OnAwake
            // executes in the middle of resolution.
            foreach (var service in serviceProvider.GetServices<IService>().ToList())
                service.OnAwake();
            return serviceProvider;
        }

        public static void StopLauncherServices(this IServiceProvider serviceProvider) {
            // Resolves the same registrations again; singletons come back as the instances woken
            // at build time.
            foreach (var service in serviceProvider.GetServices<IService>().ToList())
                service.OnStop();
        }

        private sealed class LazyService<T> : Lazy<T> {
            /// <summary>
            /// Nothing is resolved until Value is first read, and a missing registration throws at
            /// that point, not here.
            /// </summary>
            public LazyService(IServiceProvider serviceProvider) : base(() => serviceProvider.GetRequiredService<T>()) {
            }
        }
    }
}
