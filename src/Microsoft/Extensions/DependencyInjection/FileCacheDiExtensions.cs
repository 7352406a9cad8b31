/*
 * Registers the file-cache factory as a singleton, together with a singleton IFileCache built from
 * it.
 */
using System.Runtime.Caching;
using Microsoft.Extensions.DependencyInjection;

// ReSharper disable once CheckNamespace
namespace Microsoft.Extensions.DependencyInjection {
    public static class FileCacheDiExtensions {
        public static IServiceCollection AddFileCache(this IServiceCollection services) {
            return services
                    .AddSingleton<IFileCacheFactory, FileCacheFactory>()
                    .AddSingleton<IFileCache>(sp => sp.GetRequiredService<IFileCacheFactory>().Create())
                ;
        }
    }
}
