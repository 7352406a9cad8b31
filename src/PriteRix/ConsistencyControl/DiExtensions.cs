/*
 * Registers FileConsistencyService as the singleton IConsistencyControlService, so one instance
 * serves every resolution from a provider.
 */
using Microsoft.Extensions.DependencyInjection;

// ReSharper disable once CheckNamespace
namespace PriteRix.ConsistencyControl {
    public static class DiExtensions {
        public static IServiceCollection AddConsistencyControl(this IServiceCollection services) {
            return services
                .AddSingleton<IConsistencyControlService, FileConsistencyService>();
        }
    }
}
