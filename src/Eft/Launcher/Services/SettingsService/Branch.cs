/*
 * A Branch is one named release line of a game. It holds settings copied from a BranchDto and a
 * set of per-branch services that factories build in the constructor, each factory being given the
 * branch itself. Update is the one place DTO values are applied: it checks that the game matches
 * and then raises OnUpdated. Install paths are worked out on every call, either from the Steam SDK
 * or from the machine-wide uninstall registry key named by GetGameAppId. The branch listens to its
 * update service so that the saved IsInInstallationProgress flag follows whether an install is
 * under way.
 */
using System;
using System.IO;
using PriteRix;
using PriteRix.Downloading;
using PriteRix.Services.BackendService;
using PriteRix.Services.BugReportService;
using PriteRix.Services.GameService;
using PriteRix.Services.SiteCommunication;
using PriteRix.Services.UpdateServices;
using Jalmetra.Steam.Sdk;
using Eft.Launcher.Services.AccessService;
using Eft.Launcher.Services.BackendService;
using Eft.Launcher.Services.BugReportService;
using Eft.Launcher.Services.GameService;
using Eft.Launcher.Services.SiteCommunicationService;
using Eft.Launcher.Services.UpdateServices;
using Newtonsoft.Json;
using Microsoft.Win32;

namespace Eft.Launcher.Services.SettingsService
{
    /// <summary>
    /// With OptIn serialization only members marked JsonProperty are written, so GameBackendUri,
    /// LogsUri, RunAsAdmin and the service properties never appear in the JSON.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class Branch : IDisposable, IEquatable<Branch>, IBranch
    {
        #region Fields

        /// <summary>
        /// Subfolder of the Steam game folder that GetGameRootDir returns for the Steam case.
        /// </summary>
        private const string _steamDistribRelativePath = "build";
        /// <summary>
        /// Compared case-insensitively, this name decides the app id, the default install folder
        /// and the display name.
        /// </summary>
        public const string DefaultBranchName = "live";

        private readonly ISettingsService _settingsService;
        private readonly ISteamSdk _steamSdk;
        private readonly IAccessService _accessService;

        #endregion

        #region Events

        /// <summary>
        /// Raised at the end of each Update, after every property has been assigned.
        /// </summary>
        public event Action<Branch> OnUpdated;

        #endregion

        #region Properties

        public Game Game { get; }


        [Tag(TagAttribute.ForGUI, TagAttribute.ForSave)]
        [JsonProperty("name")]
        public string Name { get; private set; }

        [Tag(TagAttribute.ForGUI, TagAttribute.ForSave)]
        [JsonProperty("isDefault")]
        public bool IsDefault { get; private set; }

        [Tag(TagAttribute.ForGUI, TagAttribute.ForSave)]
        [JsonProperty("isActive")]
        public bool IsActive { get; private set; }

        [Tag(TagAttribute.ForGUI)]
        [JsonProperty("siteUri")]
        public Uri SiteUri { get; private set; }

        [Tag(TagAttribute.ForGUI)]
        [JsonProperty("status")]
        public BranchStatus BranchStatus { get; private set; }

        [Tag(TagAttribute.ForGUI)]
        [JsonProperty("participantStatus")]
        public BranchParticipationStatus BranchParticipationStatus { get; private set; }

        [Tag(TagAttribute.ForGUI)]
        [JsonProperty("feedbackBehavior")]
        public FeedbackBehavior FeedbackBehavior { get; private set; }

        /// <summary>
        /// This and the next three properties read the services on each access, so every
        /// serialization shows live state rather than a snapshot.
        /// </summary>
        [Tag(TagAttribute.ForGUI)]
        [JsonProperty("gameState")]
        public GameState GameState => this.GameService.GameState;

        [Tag(TagAttribute.ForGUI)]
        [JsonProperty("gameUpdateState")]
        public GameUpdateState GameUpdateState => this.GameUpdateService.State;

        [Tag(TagAttribute.ForGUI)]
        [JsonProperty("gameVersion")]
        public JalmetraVersion GameVersion => this.GameService.GameVersion;

        [Tag(TagAttribute.ForGUI)]
        [JsonProperty("gameVersionToUpdate")]
        public JalmetraVersion VersionToUpdate => this.GameUpdateService.VersionToUpdate;

        /// <summary>
        /// When the update state is NoAction this gives null instead of whatever the update service
        /// still reports.
        /// </summary>
        [Tag(TagAttribute.ForGUI)]
        [JsonProperty("progress")]
        public Progress Progress => this.GameUpdateState == GameUpdateState.NoAction
            ? null
            : this.GameUpdateService.Progress;

        /// <summary>
        /// Update overwrites this only when the DTO carries a value, so a saved value is kept
        /// otherwise.
        /// </summary>
        [Tag(TagAttribute.ForSave)]
        [JsonProperty("isInInstallationProgress")]
        public bool IsInInstallationProgress { get; private set; }

        public Uri GameBackendUri { get; private set; }

        public string MatchingVersion { get; private set; }

        public Uri LogsUri { get; private set; }

        public Uri TradingBackendUri { get; private set; }

        /// <summary>
        /// This is computed on each read and may hit the registry or the Steam SDK. It can be null
        /// when no install location is recorded.
        /// </summary>
        public string GameRootDir => this.GetGameRootDir();

        public string GameScreenshotsDir => this.GetGameScreenshotsDir();

        public bool RunAsAdmin { get; private set; }

        public IGameBackendService GameBackendService { get; }

        public IGameUpdateService GameUpdateService { get; }

        public IGameService GameService { get; }

        public IDownloadManagementService DownloadManagementService { get; }

        public IBugReportService BugReportService { get; }

        public ISiteCommunicationService SiteCommunicationService { get; }

        #endregion

        #region Construction, destruction

        public Branch(
            Game game,
            BranchDto branchDto,
            IGameBackendServiceFactory gameBackendServiceFactory,
            IGameUpdateServiceFactory gameUpdateServiceFactory,
            IGameServiceFactory gameServiceFactory,
            IDownloadManagementServiceFactory downloadManagementServiceFactory,
            IBugReportServiceFactory bugReportServiceFactory,
            ISiteCommunicationServiceFactory siteCommunicationServiceFactory,
            ISettingsService settingsService,
            ISteamSdk steamSdk,
            IAccessService accessService
        )
        {
            this.Game = game;
            // The factories receive this branch before the fields below and the DTO values are
            // assigned. During creation they see null Name, URIs and settings service.
            this.GameBackendService = gameBackendServiceFactory.CreateGameBackendService(this);
            this.GameUpdateService = gameUpdateServiceFactory.CreateGameUpdateService(this);
            this.GameService = gameServiceFactory.CreateGameService(this);
            this.DownloadManagementService = downloadManagementServiceFactory.CreateDownloadManagementService(this);
            // The bug report service sends through the branch's site service, so that one is created first.
            this.SiteCommunicationService = siteCommunicationServiceFactory.CreateSiteCommunicationService(this);
            this.BugReportService = bugReportServiceFactory.CreateBugReportService(this);

            this._settingsService = settingsService;
            this._steamSdk = steamSdk;
            this._accessService = accessService;

            this.GameUpdateService.OnStateChanged += OnGameUpdateStateChanged;

            // Initial fill of all DTO-backed properties. It throws if the DTO belongs to another
            // game.
            this.Update(branchDto);
        }

        #endregion

        #region Methods

        internal void Update(BranchDto branchDto)
        {
            // The check comes before any assignment, so a DTO for the wrong game throws and leaves
            // the branch unchanged.
            if (this.Game.Name != branchDto.GameName)
            {
                throw new InvalidOperationException(StringTable.grq(13549));
            }

            this.IsDefault = branchDto.IsDefault;
            this.Name = branchDto.Name;
            this.IsActive = branchDto.IsActive;
            this.SiteUri = branchDto.SiteUri;
            this.BranchStatus = branchDto.BranchStatus;
            this.BranchParticipationStatus = branchDto.BranchParticipationStatus;
            this.FeedbackBehavior = branchDto.FeedbackBehavior;
            this.GameBackendUri = branchDto.GameBackendUri;
            this.MatchingVersion = branchDto.MatchingTag;
            this.LogsUri = branchDto.LogsUri;
            this.TradingBackendUri = branchDto.TradingBackendUri;
            this.RunAsAdmin = branchDto.RunAsAdmin;

            // A null value leaves the current flag as it is instead of clearing it.
            if (branchDto.IsInInstallationProgress != null)
            {
                this.IsInInstallationProgress = branchDto.IsInInstallationProgress.Value;
            }

            OnUpdated?.Invoke(this);
        }

        /// <summary>
        /// Only the live branch of the default game uses the bare short name. For short name "X",
        /// branch "test" gives "X_test", and the live branch of a non-default game gives "X_live".
        /// The result names the registry uninstall subkey.
        /// </summary>
        public string GetGameAppId()
        {
            if (!this.Game.IsDefault() || !this.Name.Equals(DefaultBranchName, StringComparison.InvariantCultureIgnoreCase))
            {
                return $"{this.Game.ShortName}_{this.Name}";
            }

            return this.Game.ShortName;
        }

        /// <summary>
        /// For the live branch the path is GamesRootDir\&lt;full name without invalid file-name
        /// chars&gt;. Other branches append " - ", the branch name and a table string. The result
        /// carries the long-path prefix.
        /// </summary>
        public string GetDefaultGameRootDir()
        {
            return $@"{_settingsService.GamesRootDir}\{(this.Name.Equals(DefaultBranchName, StringComparison.InvariantCultureIgnoreCase) ? this.Game.FullName.RemoveInvalidFileNameChars() : this.Game.FullName.RemoveInvalidFileNameChars() + " - " + this.Name + StringTable.grq(37129))}".WithLongPathPrefix();
        }

        /// <summary>
        /// For the default branch of a Steam game, when SteamArgs.IsEnabled:
        ///     File path determined via calling ISteamSdk.GetGameFolder.
        /// Otherwise:
        ///     File path is taken from the registry.
        /// </summary>
        /// <returns>Game root directory path.</returns>
        public string GetGameRootDir()
        {
            var gameAppId = this.Game.SteamAppId;

            // The Steam folder is used only when Steam mode is on, the game has a Steam app id and
            // this branch is the default. Every other case, including non-default branches of a
            // Steam game, falls through to the registry.
            if (SteamArgs.IsEnabled && !(gameAppId is null))
            {
                if (this.IsDefault)
                {
                    return (Path.Combine(_steamSdk.GetGameFolder(gameAppId.Value), _steamDistribRelativePath)).WithLongPathPrefix();
                }
            }

            var subKey = this.GetGameUninstallSubKey();
            // OpenSubKey on HKLM returns null for a missing key. A missing or non-string
            // InstallLocation also yields null, so callers must handle a null result.
            using (var registryKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(subKey))
            {
                return (registryKey?.GetValue("InstallLocation") as string)?.WithLongPathPrefix();
            }
        }

        public void SetGameRootDir(string value)
        {
            // The registry stores the plain path; GetGameRootDir adds the prefix back when
            // reading.
            value = value.WithoutLongPathPrefix();

            var subKey = this.GetGameUninstallSubKey();

            // This always writes the registry, even for a branch whose root GetGameRootDir takes
            // from the Steam SDK.
            _accessService.AddEntryToRegistry(subKey, "InstallLocation", value, RegistryValueKind.String);
        }

        public string GetGameMainExeFilePath()
        {

            var gameRootDir = this.GetGameRootDir();

            // A null root gives a null path, and File.Exists(null) returns false. A missing
            // registry entry and a missing exe therefore end in the same exception.
            var filePath = gameRootDir is null ? null : Path.Combine(gameRootDir, this.Game.Path);

            if (!File.Exists(filePath))
            {
                throw new GameServiceException(JalmetraExceptionCode.CouldNotFindTheMainExeFileIn, gameRootDir);
            }

            return filePath;
        }

        public string GetGameDisplayName()
        {
            return this.Name.Equals(DefaultBranchName, StringComparison.InvariantCultureIgnoreCase)
                ? this.Game.FullName
                : $"{this.Game.FullName} - {this.Name}{StringTable.grq(37129)}";
        }

        /// <summary>
        /// Any exception from resolving the path, whether a missing exe or a registry or SDK
        /// failure, counts as not installed.
        /// </summary>
        public bool CheckIsGameInstalled()
        {
            try
            {
                return File.Exists(this.GetGameMainExeFilePath());
            }
            catch
            {
                return false;
            }
        }

        public string GetGameProcessName()
        {
            // The anticheat exe is preferred when present. With Game.exe and Game_BE.exe both
            // present the result is "Game_BE". If the main exe is missing this throws either way.
            return Path.GetFileNameWithoutExtension(this.TryGetGameAnticheatFilePath(out var filePath) ? filePath : this.GetGameMainExeFilePath());
        }

        public JalmetraVersion GetGameVersion()
        {
            try
            {
                // On any failure this returns default(JalmetraVersion), which callers cannot tell
                // apart from a real default value.
                return JalmetraVersion.FromFile(this.GetGameMainExeFilePath());
            }
            catch
            {
                return default(JalmetraVersion);
            }
        }

        public string GetMatchingVersion()
        {
            // A null or whitespace-only matching tag falls back to the branch name.
            if (!string.IsNullOrWhiteSpace(this.MatchingVersion))
            {
                return this.MatchingVersion;
            }

            return this.Name;
        }

        public bool TryGetGameAnticheatFilePath(out string anticheatFilePath)
        {
            var gameFilePath = this.GetGameMainExeFilePath();
            var gameFileName = Path.GetFileNameWithoutExtension(gameFilePath);
            // The anticheat exe is expected beside the main exe with a _BE suffix, so "Game.exe"
            // maps to "Game_BE.exe". The existence check only sets the return value.
            anticheatFilePath = Path.Combine(Path.GetDirectoryName(gameFilePath), $"{gameFileName}_BE.exe");
            return File.Exists(anticheatFilePath);
        }

        public string GetGameUninstallFilePath()
        {
            var gameRootDir = this.GetGameRootDir();
            // The path is built without checking that Uninstall.exe exists.
            return gameRootDir is null ? null : Path.Combine(gameRootDir, "Uninstall.exe");
        }

        public string GetGameScreenshotsDir()
        {
            // This lives under the user's Personal folder and depends only on the game, so every
            // branch of a game shares it.
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.Personal),
                this.Game.FullName.RemoveInvalidFileNameChars(),
                "Screenshots"
            );
        }

        public string GetGameUninstallSubKey()
        {
            return @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + this.GetGameAppId();
        }

        /// <summary>
        /// Handles GameUpdateService.OnStateChanged; the branch argument is not used.
        /// </summary>
        private void OnGameUpdateStateChanged(Branch branch, GameUpdateState gameUpdateState)
        {
            switch (gameUpdateState)
            {
                // Both Updating and DownloadError count as an install in progress. Settings are
                // saved on every such notification, even when the flag is already true.
                case GameUpdateState.Updating:
                case GameUpdateState.DownloadError:
                {
                    this.IsInInstallationProgress = true;
                    this._settingsService.Save();
                    break;
                }
                default:
                {
                    // Other states save only when the flag flips from true to false, so idle state
                    // changes cause no writes.
                    if (this.IsInInstallationProgress)
                    {
                        this.IsInInstallationProgress = false;
                        this._settingsService.Save();
                    }

                    break;
                }
            }
        }

        public void Dispose()
        {
            // The null-conditional calls tolerate a factory that returned null.
            this.GameBackendService?.Dispose();
            this.GameUpdateService?.Dispose();
            this.GameService?.Dispose();

            this.BugReportService?.Dispose();
            this.SiteCommunicationService?.Dispose();
        }

        public override string ToString()
        {
            // Produces "Game::Branch", using a table string when the game is null.
            return $"{this.Game?.Name ?? StringTable.grq(13602)}::{this.Name}";
        }

        public bool Equals(Branch other)
        {
            // Names are compared with ordinal, case-sensitive equality, unlike the
            // case-insensitive checks against DefaultBranchName elsewhere.
            return this.Game.Name == other.Game.Name && this.Name == other.Name;
        }

        #endregion
    }
}
