/*
 * Maps cache keys to files under CacheDir: data goes into .dat files under CacheSubFolder, and
 * policies go into .xml files under PolicySubFolder. Each key can sit inside an optional region
 * subfolder. GetKeys lists the key names found in a region folder, and the two path getters create
 * their folder as a side effect.
 */
using System.Collections.Generic;
using System.IO;

// ReSharper disable once CheckNamespace
namespace System.Runtime.Caching {
    public class BasicFileCacheManager : FileCacheManager {
        public override IEnumerable<string> GetKeys(string regionName = null) {
            // A null region becomes the empty string, so Path.Combine stops at the cache subfolder
            // itself.
            var realRegion = regionName ?? "";
            var searchPath = Path.Combine(CacheDir, CacheSubFolder, realRegion);
            // The method is an iterator, so this check runs only when the keys are enumerated; a
            // missing folder yields no keys.
            if (Directory.Exists(searchPath)) {
                foreach (var p in Directory.EnumerateFiles(searchPath)) {
                    // Extensions are stripped, so "b.dat" is listed as the key "b".
                    yield return Path.GetFileNameWithoutExtension(p);
                }
            }
        }

        public override string GetCachePath(string FileName, string regionName = null) {
            var regionPath = Path.Combine(CacheDir, CacheSubFolder, regionName ?? "");

            // Any directory part and extension are dropped from the name: "a/b.txt" becomes
            // "b.dat", so keys that differ only in these map to the same file.
            var fn = Path.Combine(regionPath, Path.GetFileNameWithoutExtension(FileName) + ".dat");
            if (!Directory.Exists(regionPath)) {
                Directory.CreateDirectory(regionPath);
            }

            return fn;
        }

        public override string GetPolicyPath(string key, string regionName = null) {
            var regionPath = Path.Combine(CacheDir, PolicySubFolder, regionName ?? "");

            // Uses the same naming as GetCachePath, but with .xml under PolicySubFolder, so a
            // key's policy file has the same base name as its data file.
            var fn = Path.Combine(regionPath, Path.GetFileNameWithoutExtension(key) + ".xml");
            if (!Directory.Exists(regionPath)) {
                Directory.CreateDirectory(regionPath);
            }

            return fn;
        }
    }
}
