using Eft.Launcher.Base.Services.AccessService;
using Eft.Launcher.Base.Services.SettingsService;
using Eft.Launcher.Services;
using Eft.Launcher.Services.AccessService;
using Eft.Launcher.Services.SettingsService;
using Jalmetra.Steam.Sdk;

// ReSharper disable once CheckNamespace
namespace Microsoft.Extensions.DependencyInjection {
    public static class SettingsServiceDiExtensions {
        /// <summary>
        /// The settings service reads the given file; it is also an IService, so its games are built on OnAwake.
        /// </summary>
        public static IServiceCollection AddSettingsService(this IServiceCollection services, string settingsFilePath) {
            return services
                    .AddSingleton<ISettingsMigration, SettingsMigration_0_1>()
                    .AddSingleton(s => new SettingsService(s, settingsFilePath))
                    .AddSingleton<ISettingsService>(s => s.GetRequiredService<SettingsService>())
                    .AddSingleton<IService>(s => s.GetRequiredService<SettingsService>())
                    .AddSingleton<IAccessService, AccessService>()
                    .AddSingleton<ISteamSdk, SteamSdk>()
                ;
        }
    }
}
