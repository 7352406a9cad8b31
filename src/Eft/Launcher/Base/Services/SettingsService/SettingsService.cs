/*
 * Keeps one parsed JSON document as the store for every setting. The constructor loads the file,
 * or starts a new document at the current schema version. It then chains the registered
 * migrations, fills absent keys from the settings embedded in the assembly, and copies the values
 * into fields and read-only properties. User-editable values live in fields and are copied back
 * into the document by Save, which writes it through a temporary file. Games are built from the
 * "games" key on first access. _sync guards the game list, the selection and every write. Events
 * are raised after that lock is released.
 */
using Eft.Launcher.Services;
using Eft.Launcher.Services.SettingsService;
using Jalmetra.Network.MultichannelDownloading;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PriteRix.Services.BackendService;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Eft.Launcher.Base.Services.SettingsService
{
    /// <summary>
    /// Reads the settings JSON file (configuration values and the user's saved values), brings an older file up to
    /// the current schema with the registered migrations, and writes the saved values back on Save.
    /// Games are built on first use, not in the constructor, because Game resolves ISettingsService itself.
    /// </summary>
    public class SettingsService : ISettingsService, IService
    {
        private readonly IServiceProvider _serviceProvider;
        private readonly string _settingsFilePath;
        private readonly object _sync = new object();
        /// <summary>
        /// Used only when Save writes the games, so their saved form is governed by the ForSave tag
        /// resolver rather than by default serialization.
        /// </summary>
        private readonly JsonSerializer _saveSerializer = JsonSerializer.Create(new JsonSerializerSettings
        {
            ContractResolver = new TagContractResolver(TagAttribute.ForSave)
        });
        /// <summary>
        /// The whole document: keys this class never reads stay in it and are written back
        /// unchanged by Save.
        /// </summary>
        private readonly JObject _json;
        private readonly List<Game> _games = new List<Game>();
        /// <summary>
        /// _gamesLoaded stays false until the first load finishes. Until then Save leaves the
        /// file's games untouched.
        /// </summary>
        private bool _gamesLoaded;
        /// <summary>
        /// Set while games are being built, so a re-entrant call from a Game constructor returns
        /// early instead of loading twice.
        /// </summary>
        private bool _gamesLoading;
        private string _selectedGameName;
        private string _gamesRootDir;
        private string _launcherTempDir;
        private string _systemInfoChecksum;
        private string _language;

        public event EventHandler OnUserProfileLoaded;

        public event EventHandler<OnBranchChangedEventArgs> OnBranchChanged;

        public SettingsService(IServiceProvider serviceProvider, string settingsFilePath)
        {
            _serviceProvider = serviceProvider;
            _settingsFilePath = Path.GetFullPath(settingsFilePath);

            // The current version is one past the highest FromVersion. Migrations from 0 and 1
            // give 2, and no migrations give 0.
            var migrations = serviceProvider.GetServices<ISettingsMigration>().ToList();
            var currentVersion = migrations.Select(m => m.FromVersion + 1).DefaultIfEmpty(0).Max();

            // A new document starts at the current version, so no migration runs for it.
            _json = File.Exists(_settingsFilePath)
                ? JObject.Parse(File.ReadAllText(_settingsFilePath))
                : new JObject { ["schemaVersion"] = currentVersion };

            // A file without schemaVersion counts as version 0.
            var loadedVersion = _json.Value<int?>("schemaVersion") ?? 0;
            var version = loadedVersion;
            ISettingsMigration migration;
            // Each pass runs the migration whose FromVersion equals the current version, then
            // re-reads schemaVersion, falling back to +1 if the migration did not write it.
            // Example: a file at 0 with migrations from 0 and 1 runs both and ends at 2. The loop
            // stops when no migration matches.
            while ((migration = migrations.FirstOrDefault(m => m.FromVersion == version)) != null)
            {
                migration.Migrate(_json);
                version = _json.Value<int?>("schemaVersion") ?? version + 1;
            }

            // The configuration values ship with the program: a value the file lacks (a migrated older file keeps none)
            // comes from the shipped settings.
            foreach (var shipped in ReadShippedSettings())
            {
                // Only absent keys are filled. A key written as JSON null comes back as a
                // null-typed token, not C# null, so it keeps its null.
                if (_json[shipped.Key] == null)
                {
                    _json[shipped.Key] = shipped.Value;
                }
            }

            // Relative folders are resolved against the settings file's folder, not the working
            // directory.
            var settingsDir = Path.GetDirectoryName(_settingsFilePath);
            _gamesRootDir = ReadDir(settingsDir, "gamesRootDir");
            _launcherTempDir = ReadDir(settingsDir, "launcherTempDir");
            _systemInfoChecksum = _json.Value<string>("systemInfoChecksum");
            // Without a saved selection the default game name is used.
            _selectedGameName = _json.Value<string>("selectedGame") ?? Game.DefaultGameName;

            _language = _json.Value<string>("language");
            Account = _json["account"]?.ToObject<Account>();
            LoginOrEmail = _json.Value<string>("loginOrEmail");
            LauncherBackendUris = ReadUris("launcherBackendUris");
            AuthCenterUris = ReadUris("authCenterUris");
            // Missing lists become empty, and missing sizes and the ping timeout become 0.
            ChannelSettings = _json["channels"]?.ToObject<ChannelSettings[]>() ?? new ChannelSettings[0];
            MaxBugReportSize = _json.Value<long?>("maxBugReportSize") ?? 0;
            MaxCrashReportSize = _json.Value<long?>("maxCrashReportSize") ?? 0;
            PingTimeout = _json.Value<int?>("pingTimeout") ?? 0;
            GameExecutable = _json.Value<string>("gameExecutable");
            InstallationPageUri = ReadUri("installationPageUri");
            LicenseAgreementPageUri = ReadUri("licenseAgreementPageUri");
            MatchingConfigurationPageUri = ReadUri("matchingConfigurationPageUri");
            ProgressBarPageUri = ReadUri("progressBarPageUri");
            RequestRestartPageUri = ReadUri("requestRestartPageUri");
            SelectLanguagePageUri = ReadUri("selectLanguagePageUri");

            // Written back when the file is new or was migrated, so the next start skips the
            // migrations. Games are not loaded yet, so the file's "games" key is kept as it is.
            if (!File.Exists(_settingsFilePath) || version != loadedVersion)
            {
                Save();
            }
        }

        public IReadOnlyCollection<Game> Games
        {
            get
            {
                EnsureGamesLoaded();
                return _games;
            }
        }

        public Game SelectedGame
        {
            get
            {
                EnsureGamesLoaded();
                // Falls back from the saved name to the default game, then to the first game. With
                // no games it is null.
                return _games.FirstOrDefault(g => g.Equals(_selectedGameName))
                       ?? _games.FirstOrDefault(g => g.IsDefault())
                       ?? _games.FirstOrDefault();
            }
        }

        public Branch SelectedBranch => SelectedGame?.SelectedBranch;

        public string GamesRootDir
        {
            get => _gamesRootDir;
            set
            {
                // The setter stores the value as given; only the constructor resolves relative
                // paths. Like LauncherTempDir and Language, this setter saves at once.
                // SystemInfoChecksum, Account and LoginOrEmail are written only by the next Save.
                _gamesRootDir = value;
                Save();
            }
        }

        public string LauncherTempDir
        {
            get => _launcherTempDir;
            set
            {
                _launcherTempDir = value;
                Save();
            }
        }

        public string SystemInfoChecksum
        {
            get => _systemInfoChecksum;
            set => _systemInfoChecksum = value;
        }

        public string Language
        {
            get => _language;
            set
            {
                _language = value;
                Save();
            }
        }

        public Account Account { get; set; }

        public string LoginOrEmail { get; set; }

        /// <summary>
        /// Null when no backend URIs are configured.
        /// </summary>
        public Uri LauncherBackendUri => LauncherBackendUris.FirstOrDefault();

        public IReadOnlyList<Uri> LauncherBackendUris { get; }

        public IReadOnlyList<Uri> AuthCenterUris { get; }

        public IReadOnlyCollection<ChannelSettings> ChannelSettings { get; }

        public long MaxBugReportSize { get; }

        public long MaxCrashReportSize { get; }

        public int PingTimeout { get; }

        public string GameExecutable { get; }

        public Uri InstallationPageUri { get; }

        public Uri LicenseAgreementPageUri { get; }

        public Uri MatchingConfigurationPageUri { get; }

        public Uri ProgressBarPageUri { get; }

        public Uri RequestRestartPageUri { get; }

        public Uri SelectLanguagePageUri { get; }

        public bool TryGetSelectedBranch(out Branch branch)
        {
            branch = null;
            // False with a null branch when there is no selected game.
            return SelectedGame?.TryGetSelectedBranch(out branch) ?? false;
        }

        public void ChangeGame(string gameName)
        {
            Branch oldBranch;
            Branch newBranch;
            lock (_sync)
            {
                // Reading the selection loads the games first. First throws
                // InvalidOperationException when no game matches the name. The stored name is
                // taken from the matched game.
                TryGetSelectedBranch(out oldBranch);
                _selectedGameName = _games.First(g => g.Equals(gameName)).Name;
                TryGetSelectedBranch(out newBranch);
                Save();
            }

            // Raised on every call, even when the branch is unchanged, unlike ApplyGames.
            OnBranchChanged?.Invoke(this, new OnBranchChangedEventArgs(oldBranch, newBranch));
        }

        /// <summary>
        /// Applies the games of the user's profile from the backend: known games are updated in place, new ones are
        /// built. Returns the branches the backend no longer lists (already disposed), so they can be uninstalled.
        /// </summary>
        public IReadOnlyCollection<Branch> ApplyGames(IEnumerable<GameDto> gameDtos)
        {
            var obsoleteBranches = new List<Branch>();
            Branch oldBranch;
            Branch newBranch;
            lock (_sync)
            {
                EnsureGamesLoaded();
                TryGetSelectedBranch(out oldBranch);
                foreach (var gameDto in gameDtos)
                {
                    // An unknown name adds a new game. A known game is updated in place, and the
                    // branches it drops are collected for the caller.
                    var game = _games.FirstOrDefault(g => g.Equals(gameDto.Name));
                    if (game == null)
                    {
                        _games.Add(new Game(gameDto, _serviceProvider));
                    }
                    else
                    {
                        game.Update(gameDto, out var obsolete);
                        obsoleteBranches.AddRange(obsolete);
                    }
                }

                TryGetSelectedBranch(out newBranch);
                Save();
            }

            // Both events fire after the lock is released. OnUserProfileLoaded fires on every
            // call. OnBranchChanged fires only when the selected branch reference changed.
            OnUserProfileLoaded?.Invoke(this, EventArgs.Empty);
            if (oldBranch != newBranch)
            {
                OnBranchChanged?.Invoke(this, new OnBranchChangedEventArgs(oldBranch, newBranch));
            }

            return obsoleteBranches;
        }

        /// <summary>
        /// Writes the file through a temporary one, so a failed write leaves the previous settings in place.
        /// </summary>
        public void Save()
        {
            lock (_sync)
            {
                // Field values are copied into the document first. The selection and the games are
                // written only once loaded, so a Save made before loading keeps the file's saved
                // games instead of writing an empty list.
                _json["gamesRootDir"] = _gamesRootDir;
                _json["launcherTempDir"] = _launcherTempDir;
                _json["systemInfoChecksum"] = _systemInfoChecksum;
                _json["language"] = _language;
                _json["account"] = Account == null ? null : JObject.FromObject(Account);
                _json["loginOrEmail"] = LoginOrEmail;
                if (_gamesLoaded)
                {
                    _json["selectedGame"] = _selectedGameName;
                    _json["games"] = JToken.FromObject(_games, _saveSerializer);
                }

                // The full text goes to a ".tmp" file first. File.Replace then swaps it over an
                // existing file, and a first save simply renames it.
                var tempFilePath = _settingsFilePath + ".tmp";
                File.WriteAllText(tempFilePath, _json.ToString(Formatting.Indented));
                if (File.Exists(_settingsFilePath))
                {
                    File.Replace(tempFilePath, _settingsFilePath, null);
                }
                else
                {
                    File.Move(tempFilePath, _settingsFilePath);
                }
            }
        }

        public void OnAwake()
        {
            EnsureGamesLoaded();
        }

        public void OnStop()
        {
            // Saves once more when the service stops, so values held only in memory, such as
            // Account, reach the file.
            Save();
        }

        /// <summary>
        /// Builds the saved games. Saved branches carry no game name, which Branch.Update requires, and no activity
        /// flag, so the saved selection is set again after the game is built.
        /// </summary>
        private void EnsureGamesLoaded()
        {
            lock (_sync)
            {
                // The lock is re-entrant on the same thread, which is why the _gamesLoading flag
                // is what stops a nested call.
                if (_gamesLoaded || _gamesLoading)
                {
                    return;
                }

                // A Save during loading keeps the saved games as they are in the file.
                _gamesLoading = true;
                try
                {
                    var gameDtos = _json["games"]?.ToObject<GameDto[]>() ?? new GameDto[0];
                    // Saved games without branches are dropped.
                    foreach (var gameDto in gameDtos.Where(g => g.Branches?.Length > 0))
                    {
                        foreach (var branchDto in gameDto.Branches)
                        {
                            branchDto.GameName = gameDto.Name;
                        }

                        var game = new Game(gameDto, _serviceProvider);
                        // The saved branch is re-selected by name. If it no longer exists, the
                        // game keeps whatever branch it chose itself.
                        var savedBranch = game.Branches.FirstOrDefault(b => b.Name == gameDto.SelectedBranchName);
                        if (savedBranch != null)
                        {
                            game.SelectedBranch = savedBranch;
                        }

                        _games.Add(game);
                    }
                }
                finally
                {
                    _gamesLoading = false;
                    // Set even when loading throws, so later accesses don't retry the load.
                    _gamesLoaded = true;
                }
            }
        }

        /// <summary>
        /// The settings shipped with the program (settings.json, built into this assembly).
        /// </summary>
        public static JObject ReadShippedSettings()
        {
            // Parsed again on every call, so each caller gets its own copy.
            using (var reader = new StreamReader(typeof(SettingsService).Assembly.GetManifestResourceStream("settings.json")))
            {
                return JObject.Parse(reader.ReadToEnd());
            }
        }

        private string ReadDir(string settingsDir, string key)
        {
            var dir = _json.Value<string>(key);
            // Null or empty stays as it is. Otherwise, "games" with the settings in "C:\L" becomes
            // "C:\L\games", and an absolute path is kept.
            return string.IsNullOrEmpty(dir) ? dir : Path.GetFullPath(Path.Combine(settingsDir, dir));
        }

        private Uri ReadUri(string key)
        {
            var uri = _json.Value<string>(key);
            // A value that is not an absolute URI makes the constructor throw UriFormatException.
            return uri == null ? null : new Uri(uri);
        }

        private IReadOnlyList<Uri> ReadUris(string key)
        {
            // A missing key gives an empty list.
            return _json[key]?.Values<string>().Select(u => new Uri(u)).ToArray() ?? new Uri[0];
        }
    }
}
