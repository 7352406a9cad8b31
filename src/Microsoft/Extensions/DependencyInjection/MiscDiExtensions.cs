/*
 * Groups the service registrations for bug reporting, site communication and updates into three
 * extension classes. Each method adds singletons and returns the same collection, so calls can be
 * chained. Bug reporting and site communication each register only a factory. The update method
 * registers the game update factory, the launcher update service, launcher metadata and the
 * consistency checker, then chains AddResourceInjector.
 */
using PriteRix.Services.BugReportService;
using PriteRix.Services.SiteCommunication;
using PriteRix.Services.UpdateServices;
using Eft.Launcher.Base.Services.UpdateServices;
using Eft.Launcher.Services.UpdateServices;

// ReSharper disable once CheckNamespace
namespace Microsoft.Extensions.DependencyInjection {
    public static class BugReportServiceDiExtensions {
        public static IServiceCollection AddBugReporting(this IServiceCollection services) {
            return services
                    .AddSingleton<IBugReportServiceFactory, BugReportServiceFactory>()
                ;
        }
    }

    public static class SiteCommunicationDiExtensions {
        public static IServiceCollection AddSiteCommunication(this IServiceCollection services) {
            // Unlike the other methods, this one returns the registration directly instead of
            // using a chained block.
            return services.AddSingleton<ISiteCommunicationServiceFactory, SiteCommunicationServiceFactory>();
        }
    }

    public static class UpdateServicesDiExtensions {
        public static IServiceCollection AddUpdateServices(this IServiceCollection services) {
            return services
                    .AddSingleton<IGameUpdateServiceFactory, GameUpdateServiceFactory>()
                    .AddSingleton<ILauncherUpdateService, LauncherUpdateService>()
                    .AddSingleton<ILauncherMetadata, LauncherMetadata>()
                    .AddSingleton<IConsistencyChecker, ConsistencyChecker>()
                    .AddResourceInjector()
                ;
        }
    }
}
