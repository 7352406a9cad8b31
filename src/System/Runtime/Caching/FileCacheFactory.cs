using System.IO;
using Eft.Launcher.Services.SettingsService;

// ReSharper disable once CheckNamespace
namespace System.Runtime.Caching {
    /// <summary>
    /// The HTTP cache lives in the launcher's temp folder (the system's when the settings name none).
    /// </summary>
    public class FileCacheFactory : IFileCacheFactory {
        private readonly ISettingsService _settingsService;

        public FileCacheFactory(ISettingsService settingsService) {
            _settingsService = settingsService;
        }

        public IFileCache Create() {
            return new BasicFileCache(Path.Combine(_settingsService.LauncherTempDir ?? Path.GetTempPath(), "HttpCache"));
        }
    }
}
