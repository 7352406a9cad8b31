/*
 * Registers ResourceInjector as the single shared IResourceInjector in the container and returns
 * the collection so calls can be chained.
 */
using Jalmetra.Enterprise.Tools.ResourceInjector;

// ReSharper disable once CheckNamespace
namespace Microsoft.Extensions.DependencyInjection {
    public static class ResourceInjectorDiExtensions {
        public static IServiceCollection AddResourceInjector(this IServiceCollection services) {
            return services.AddSingleton<IResourceInjector, ResourceInjector>();
        }
    }
}
