using System.IO;

// ReSharper disable once CheckNamespace
namespace System.Runtime.Caching {
    /// <summary>
    /// The package's file cache with the launcher's <see cref="BasicFileCacheManager"/> laying out the files.
    /// </summary>
    public class BasicFileCache : FileCache, IFileCache {
        public BasicFileCache(string cacheRoot) : base(FileCacheManagers.Basic, cacheRoot, new FileCacheBinder()) {
            var packageManager = CacheManager;
            CacheManager = new BasicFileCacheManager {
                CacheDir = packageManager.CacheDir,
                CacheSubFolder = packageManager.CacheSubFolder,
                PolicySubFolder = packageManager.PolicySubFolder,
                Binder = packageManager.Binder,
                AccessTimeout = packageManager.AccessTimeout,
            };
        }
    }
}
