/*
 * Registers ExtendedAddressesSwitcher as the singleton IExtendedAddressesSwitcherProvider and
 * returns the collection for chaining.
 */
using Eft.Launcher.Base.Network.Http;
using Microsoft.Extensions.DependencyInjection;

// ReSharper disable once CheckNamespace
namespace Microsoft.Extensions.DependencyInjection {
    public static class ExtendedAddressesSwitcherDiExtensions {
        public static IServiceCollection AddExtendedAddressesSwitcher(this IServiceCollection services) {
            return services
                    .AddSingleton<IExtendedAddressesSwitcherProvider, ExtendedAddressesSwitcher>()
                ;
        }
    }
}
