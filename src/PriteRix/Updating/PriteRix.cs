/*
 * Declares the contracts shared across the updater, the WebSocket channel layer, the multichannel
 * downloader, HTTP address switching, settings migration, window delegates and launcher services;
 * no behaviour is implemented here. The downloader types chain through factories: channel settings
 * become channels, a monitor is built over those channels with a shared downloader context, and a
 * provider is built from that monitor, the same channels and the same context. Explicit enum
 * values fix the numbers that are stored or compared, so reordering members is harmless but
 * renumbering changes meaning.
 */
namespace PriteRix.Updating
{
    public enum UpdateFileEntryState
    {
        /// <summary>
        /// Zero is the value of an uninitialised field of this enum, so an entry that is never
        /// assigned reads as Unknown.
        /// </summary>
        Unknown = 0,
        Modified = 1,
        New = 2,
        Deleted = 3
    }
    /// <summary>
    /// Because retry is passed by ref, each handler of a multicast subscription sees the value left
    /// by the previous one, and the raiser reads whatever the last handler wrote.
    /// </summary>
    public delegate void UpdateInstallationProblemEventHandler(global::System.Exception error, ref bool retry);
}
namespace PriteRix.WebSockets
{
    public interface IWebSocketChannel : global::System.IDisposable
    {
        event global::System.Action OnChannelClosed;
        string Name { get; }
        global::System.Uri ChannelUri { get; }
        /// <summary>
        /// When subscriberName is omitted, the compiler supplies the calling member's name, so
        /// "anonymous" appears only where no member name is available, such as calls made through
        /// reflection.
        /// </summary>
        global::System.IDisposable Subscribe<TMessage>(global::System.Action<TMessage> onMessageReceived, [global::System.Runtime.CompilerServices.CallerMemberName] string subscriberName = "anonymous");
        /// <summary>
        /// The default token is CancellationToken.None, which never cancels, so a caller that omits
        /// it waits until a message of type TMessage arrives or the task faults.
        /// </summary>
        global::System.Threading.Tasks.Task<TMessage> WaitForMessageAsync<TMessage>(global::System.Threading.CancellationToken cancellationToken = default);
    }
    public interface IWebSocketClientFactory
    {
        IWebSocketChannel CreateChannel(global::System.Uri channelUri, global::System.Threading.CancellationToken cancellationToken = default);
    }
}
namespace Jalmetra.Network.MultichannelDownloading
{
    public interface IChannelFactory
    {
        bool CanCreateChannelFor(ChannelSettings channelSettings);
        IChannel CreateChannel(ChannelSettings channelSettings, MultichannelDownloaderContext context);
    }
    public interface IChannelMonitor : global::System.IDisposable
    {
        /// <summary>
        /// These two events form a pair: one reports crossing the spare-node threshold and the
        /// other reports returning from it, so a listener must handle both to keep its state in
        /// step.
        /// </summary>
        event global::System.Action OnSpareNodeActivationThresholdReached;
        event global::System.Action OnSpareNodeActivationThresholdRestored;
        event global::System.Action<IChannel> OnConnectionBreakingThresholdReached;
        global::System.Collections.Generic.IReadOnlyCollection<IChannelSensor> Sensors { get; }
        int Speed { get; }
    }
    public interface IChannelMonitorFactory
    {
        /// <summary>
        /// The monitor receives the same channel collection and context that the provider factory
        /// later receives, so all three must describe one download.
        /// </summary>
        IChannelMonitor Create(global::System.Collections.Generic.IReadOnlyCollection<IChannel> channels, MultichannelDownloaderContext context);
    }
    public interface IChannelProviderFactory
    {
        IChannelProvider Create(IChannelMonitor channelQualityMonitor, global::System.Collections.Generic.IReadOnlyCollection<IChannel> channels, MultichannelDownloaderContext context);
    }
    public interface IChannelSensor
    {
        IChannel Channel { get; }
        bool IsActive { get; }
        int Speed { get; }
    }
    public interface IChunk : global::System.IDisposable
    {
        int Number { get; }
        /// <summary>
        /// Offset is a long, so chunks can start beyond 2 GB, while Size and BytesFilled are ints,
        /// so a single chunk is limited to int.MaxValue bytes.
        /// </summary>
        long Offset { get; }
        int Size { get; }
        int BytesFilled { get; }
        void FillFrom(global::System.IO.Stream stream);
        void PourOut(global::System.IO.Stream stream);
        void EnsureChecksum();
    }
    public interface ILeasedChannel : IChannel, global::System.IDisposable
    {
        /// <summary>
        /// This overload sits beside the parameterless Dispose inherited from IDisposable, so an
        /// implementation has two disposal paths to keep consistent.
        /// </summary>
        void Dispose(ChannelRevokationReason reason);
    }
    public interface IMcdConsistencyChecker
    {
        int ChunkSize { get; }
        /// <summary>
        /// The result is an IEnumerable, so a caller that needs the values more than once should
        /// materialise them rather than enumerate twice.
        /// </summary>
        global::System.Collections.Generic.IEnumerable<int> GetCorruptedChunks(string downloadedFilePath, string fileDownloadUri, global::System.Collections.Generic.IReadOnlyCollection<ChannelSettings> channelSettings);
    }
    public interface IMultichannelDownloader : global::System.IDisposable
    {
        int Id { get; }
        event global::System.Action<IMultichannelDownloader> OnDisposing;
        IChannelMonitor Monitor { get; }
        global::System.Threading.Tasks.Task<long> GetFileSizeAsync(string relativeUri, global::System.Threading.CancellationToken cancellationToken = default);
        /// <summary>
        /// tryUseMetadata and onProgress are optional, so existing callers compile unchanged while
        /// only passing relativeUri, destinationFilePath and, where needed, a token.
        /// </summary>
        global::System.Threading.Tasks.Task DownloadAsync(string relativeUri, string destinationFilePath, global::System.Action<long, long> onProgress = null, bool tryUseMetadata = false, global::System.Threading.CancellationToken cancellationToken = default);
        void ResetErrors();
    }
    public interface IMultichannelDownloaderFactory
    {
        event global::System.Action<IMultichannelDownloader> OnMultichannelDownloaderCreated;
        /// <summary>
        /// Listeners of OnMultichannelDownloaderCreated must be attached before Create is called,
        /// or they will not see that downloader.
        /// </summary>
        global::Jalmetra.Network.MultichannelDownloading.IMultichannelDownloader Create(global::System.Collections.Generic.IReadOnlyCollection<ChannelSettings> channelSettings);
    }
}
namespace Eft.Launcher
{
    [global::System.Serializable]
    public enum JalmetraExceptionCode
    {
        /// <summary>
        /// Zero is the default of the enum, so an exception created without a code reports
        /// UnknownError.
        /// </summary>
        UnknownError = 0,
        /// <summary>
        /// Codes are grouped by their leading three digits: 101xxx for disk space and required
        /// data, 103xxx for running the game, 104xxx for game updates, 105xxx for launcher updates,
        /// 106xxx for backend requests, and so on.
        /// </summary>
        NotEnoughSpaceOnDisk = 101001,
        NotEnoughDiskSpaceForInstallation = 101002,
        ErrorLoadingRequiredData = 101003,
        FipsNotYetSupported = 101004,
        FileIsNotAZipArchive = 102001,
        ErrorWhileCheckingInstalledVersion = 103001,
        GameRootDirectoryWasNotFound = 103002,
        ErrorWhileStartingTheGame = 103003,
        ErrorDuringClosingTheGame = 103004,
        CouldNotFindTheMainExeFileIn = 103005,
        CannotLaunchFromLongPath = 103006,
        ForbiddenToRunMultipleGames = 103007,
        WrongResponseWhenCheckingTheGameDistrib = 104001,
        WrongResponseWhenCheckingTheGameUpdates = 104002,
        ErrorWhenCheckingTheGameUpdates = 104003,
        ErrorWhileApplyingTheGameUpdate = 104005,
        ErrorWhileInstallingTheGame = 104006,
        WrongResponseWhenCheckingTheLauncherDistrib = 105001,
        ErrorWhenCheckingTheLauncherUpdates = 105002,
        ErrorOnTheFirstPhaseOfUpdatingTheLauncher = 105003,
        ErrorOnTheLastPhaseOfUpdatingTheLauncher = 105004,
        UpdateDistribDoesNotExist = 105005,
        ErrorWhileLoggingIn = 106001,
        ErrorWhileGettingGameDistrib = 106002,
        ErrorWhileGettingLauncherDistrib = 106003,
        ErrorWhileGettingUpdateList = 106004,
        ErrorWhileGettingUnpackedDistribForVersion = 106005,
        ErrorWhileGettingListOfServers = 106006,
        ErrorWhileSavingTheMatchingConfiguration = 106007,
        ErrorWhileSavingTheMatchingConfigurationWithArgs = 106008,
        ErrorWhileSendingAnalytics = 106010,
        ErrorGettingGameSession = 106011,
        ErrorGettingQueueStatus = 106012,
        HardwareActivationRequired = 106013,
        ErrorGettingWsChannel = 106014,
        CannotEstablishServerConnectionPleaseTryAgainLater = 106015,
        ErrorWhileObtainingScreenshots = 107001,
        TheBugReportCanNotBeSentBecauseTheBugReportServiceIsBusy = 107002,
        ErrorDuringPreparingABugReport = 107003,
        BugReportCannotBeSentDueToTooLargeSize = 107004,
        ErrorWhileDownloadingTheTorrent = 108001,
        ErrorWhileDownloadingTheFile = 108002,
        TheChecksumOfTheDownloadedFileDoesNotMatch = 108003,
        WrongTorrentContent = 108004,
        YouCannotAddATorrentFileBecauseItIsNotOpenATorrentSession = 108005,
        ErrorWhileCreatingConsistencyInfo = 109001,
        ErrorDuringCheckingConsistency = 109002,
        ErrorDuringRepair = 109003,
        FailedToResolveUnpackedDistribUrl = 109004,
        FileNotFound = 109005,
        ErrorWhenSendABugReport = 110001,
        ErrorDuringPatchingTheFile = 111001,
        ErrorDuringCreatingThePatchBetweenFiles = 111002,
        ErrorWhileCollectingServerAvailabilityInformation = 112001,
        ErrorRetrievingSystemInformation = 112002,
        ErrorLoadingLauncherConfiguration = 113001,
        YouCannotSelectThisDatacenterBecauseItHasTooLongResponseTimeForYourRegion = 114001,
        UserAlreadyLoggedIn = 115001,
        TokenUpdateFailed = 115002,
        AccessTokenExpired = 115003,
        AuthorizationError = 115004,
        /// <summary>
        /// Although listed among the 115xxx authorization codes, this value is 106009 and falls in
        /// the 106xxx group; lookups work by value, so its position in the list has no effect.
        /// </summary>
        DeviceActivationError = 106009,
        PhoneBindingError = 115005,
        PhoneVerificationError = 115006,
        UnableToCalculateTheChecksum = 116001,
        PurchasesSynchronizationError = 117001,
        AccountNotLinkedError = 203001,
        YourParticipationHasBeenRevoked = 304016,
        SitePromocodeNotFound = 305001
    }
    public interface IProgressReport
    {
        /// <summary>
        /// Both values are doubles, so progress can be computed directly, e.g. 512.0 / 2048.0 =
        /// 0.25, with no integer division.
        /// </summary>
        double BytesTransferred { get; }
        double FileSize { get; }
    }
    public enum TimerState
    {
        Ready = 0,
        Running = 1,
        Paused = 2
    }
}
namespace Eft.Launcher.Base.Network.Http
{
    /// <summary>
    /// Handlers receive the old and new URI, so a listener can move state keyed by the old address
    /// without querying the switcher again.
    /// </summary>
    public delegate void AddressSwitchedEventHandler(global::System.Uri oldAddress, global::System.Uri newAddress);
    public interface IExtendedAddressesSwitcher
    {
        event AddressSwitchedEventHandler AddressSwitched;
        global::System.Collections.Generic.IReadOnlyCollection<global::System.Uri> Addresses { get; }
        global::System.Uri GetCurrentAddress();
        /// <summary>
        /// The address to switch away from is passed in, which lets a caller holding a stale
        /// address have its request answered without depending on the switcher's current choice.
        /// </summary>
        global::System.Uri SwitchNextAddress(global::System.Uri currentAddress);
        /// <summary>
        /// The bool reports whether the switch happened, so a caller should check it before
        /// assuming the address is now current.
        /// </summary>
        bool TrySwitchTo(global::System.Uri address);
    }
    public interface IExtendedAddressesSwitcherProvider
    {
        IExtendedAddressesSwitcher GetForAuthCenter();
        IExtendedAddressesSwitcher GetForBackend();
    }
}
namespace Eft.Launcher.Base.Services.AuthService
{
    public interface IExternalAuthServiceProvider
    {
        global::Eft.Launcher.Services.AuthService.IExternalAuthService Get();
    }
}
namespace Eft.Launcher.Base.Services.SettingsService
{
    /// <summary>
    /// Declared internal, so migrations can only be defined and applied within this assembly.
    /// </summary>
    internal interface ISettingsMigration
    {
        int FromVersion { get; }
        /// <summary>
        /// Migrate returns nothing, so a migration takes effect only by changing the passed JObject
        /// in place; replacing the variable inside the method is lost to the caller.
        /// </summary>
        void Migrate(global::Newtonsoft.Json.Linq.JObject json);
    }
}
namespace Eft.Launcher.Gui.Wpf.ViewModels
{
    public enum LoadingIcon
    {
        Arena = 0,
        Eft = 1
    }
}
namespace Eft.Launcher.Gui.Wpf.Views
{
    public interface IBugReportWindowDelegate : IWindowDelegate
    {
        void ShowBugReportSendingProgress();
        void HideBugReportSendingProgress();
        void UpdateBugReportSendingProgress(global::Eft.Launcher.Services.BugReportService.BugReportSendingState state, int progress);
    }
    public interface ICaptchaWindowDelegate : IWindowDelegate
    {
        /// <summary>
        /// The nullable bool gives three outcomes: true, false, or null when no result has been
        /// set.
        /// </summary>
        global::System.Nullable<bool> DialogResult { get; set; }
    }
    public interface ICodeActivationWindowDelegate : IWindowDelegate
    {
        global::System.Nullable<bool> DialogResult { get; set; }
        void Success(global::Newtonsoft.Json.Linq.JToken data);
    }
    public interface IDialogWindowDelegate : IWindowDelegate
    {
        global::System.Nullable<bool> DialogResult { get; set; }
    }
    public interface IFeedbackWindowDelegate : IWindowDelegate
    {
        global::System.Nullable<bool> DialogResult { get; set; }
    }
    public interface IInstallationWindowDelegate : IWindowDelegate
    {
        global::Eft.Launcher.Services.BackendService.GamePackageInfo DistribResponseData { get; set; }
        string InstallationPath { get; set; }
        global::System.Nullable<bool> DialogResult { get; set; }
        void UpdateInstallationInfo(long requiredFreeSpace, long availableSpace);
    }
    public interface ILicenseAgreementWindowDelegate : IWindowDelegate
    {
        string Document { get; }
        global::System.Nullable<bool> DialogResult { get; set; }
    }
    public interface ILoginWindowDelegate : IWindowDelegate
    {
        bool FromMainWindowPage { get; }
        void DisplayActivationCodeForm();
        void LockLoginButton(int delay);
        void DisplayCaptcha();
        void DisplayPhoneBindingForm(global::Newtonsoft.Json.Linq.JToken geoInfo);
        void DisplayPhoneVerificationForm(string codeExpire);
        void DisplayEpicGamesForm();
    }
    public interface IMatchingConfigurationWindowDelegate : IWindowDelegate
    {
        global::System.Nullable<bool> DialogResult { get; set; }
        string MatchingConfiguration { get; set; }
        void RenderForm(global::Eft.Launcher.Services.BackendService.DatacenterDto[] datacenters);
        void SetPing(string datacenter, int ping);
    }
    public interface IProgressWindowDelegate : IWindowDelegate
    {
        void SetMessage(ProgressWindowMessage message);
        void SetProgress(int progress);
    }
    public interface IRequestRestartDialogWindowDelegate : IWindowDelegate
    {
        global::System.Nullable<bool> DialogResult { get; set; }
    }
    public enum ProgressWindowMessage
    {
        Unknown = 0,
        DownloadingLauncher = 1,
        UploadingBugReport = 2,
        CollectingServerAvailabilityInfo = 3
    }
}
namespace Eft.Launcher.Network.Http
{
    public interface IApiResponse
    {
        int Code { get; }
        string Message { get; }
        global::Newtonsoft.Json.Linq.JToken JsonData { get; }
        global::System.Net.Http.HttpResponseMessage HttpResponse { get; }
        bool IsSuccessStatusCode();
        void EnsureSuccessStatusCode();
    }
    /// <summary>
    /// TData is covariant, so an IApiResponse&lt;string&gt; can be used where an
    /// IApiResponse&lt;object&gt; is expected; this applies to reference types only.
    /// </summary>
    public interface IApiResponse<out TData> : IApiResponse
    {
        TData Data { get; }
    }
    public interface ICaptchaHandler
    {
        /// <summary>
        /// The response carrying the captcha and the client handler are passed together, so the
        /// handler can work with the same handler state the original request used.
        /// </summary>
        global::System.Threading.Tasks.Task<bool> Handle(global::System.Net.Http.HttpResponseMessage responseWithCaptcha, global::System.Net.Http.HttpClientHandler clientHandler);
    }
    public interface IHttpClientBuilderFactory
    {
        IHttpClientBuilder CreateHttpClientBuilder();
    }
}
namespace Eft.Launcher.Security.Cryptography.MD5
{
    internal enum Md5InitializerConstant : uint
    {
        /// <summary>
        /// These are the four 32-bit words A to D of the standard MD5 initial state. The uint base
        /// type lets B and C exceed int.MaxValue without casts.
        /// </summary>
        InitialStateA = 1732584193u,
        InitialStateB = 4023233417u,
        InitialStateC = 2562383102u,
        InitialStateD = 271733878u
    }
}
namespace Eft.Launcher.Services
{
    /// <summary>
    /// OnAwake and OnStop carry no parameters or results, so any order between services is up to
    /// whatever calls them.
    /// </summary>
    public interface IService
    {
        void OnAwake();
        void OnStop();
    }
}
namespace Eft.Launcher.Services.AuthService
{
    public static class AuthResponseCode
    {
        /// <summary>
        /// Zero means success; any other value is an error code.
        /// </summary>
        public const int OK = 0;
        /// <summary>
        /// This code has no matching member in JalmetraExceptionCode. The two sets of numbers must
        /// not be assumed to line up.
        /// </summary>
        public const int AuthError = 301002;
    }
    public enum AuthServiceType
    {
        /// <summary>
        /// Zero is the default, so an unset service type reads as Unknown.
        /// </summary>
        Unknown = 0,
        EpicGameStore = 1,
        Steam = 2
    }
    public delegate void AuthorizationErrorEventHandler(global::Eft.Launcher.Services.AuthService.AuthServiceException exception);
    public interface IExternalAuthService
    {
        event global::System.Action OnLogIn;
        AuthServiceType AuthServiceType { get; }
        string LoginOrEmail { get; }
        global::System.Threading.Tasks.Task ActivateHardware(string code, global::System.Threading.CancellationToken cancellationToken = default);
        global::System.Threading.Tasks.Task<global::Newtonsoft.Json.Linq.JToken> BindPhoneAsync(string phone, global::System.Threading.CancellationToken cancellationToken = default);
        global::System.Threading.Tasks.Task<global::Newtonsoft.Json.Linq.JToken> VerifyPhoneAsync(string verificationCode, global::System.Threading.CancellationToken cancellationToken = default);
        global::System.Threading.Tasks.Task LinkAccountsAsync(bool force, global::System.Threading.CancellationToken cancellationToken = default);
        global::System.Threading.Tasks.Task<string> GetOwnershipOffersAsync(global::System.Threading.CancellationToken cancellationToken = default);
        global::System.Threading.Tasks.Task<int> SendOwnershipOffersAsync(string userOwnershipToken, global::System.Threading.CancellationToken cancellationToken = default);
        global::System.Threading.Tasks.Task LoginAsync(global::System.Threading.CancellationToken cancellationToken = default);
        global::System.Uri CreateOauthLinkingUri();
    }
}
namespace Eft.Launcher.Services.BackendService
{
    public delegate void BusyStateChangedEventHandler(bool isBusy);
    public interface IListOfServersResponseData
    {
        global::System.Collections.Generic.ICollection<IServerData> Servers { get; }
    }
    public interface IServerData
    {
        string HostNameOrIpAddress { get; }
        int Port { get; }
        ServerType ServerType { get; }
    }
    public enum ServerType
    {
        /// <summary>
        /// GameServer is zero and therefore the default, so a server whose type was never set
        /// counts as a game server, not a backend.
        /// </summary>
        GameServer = 0,
        Backend = 1
    }
}
namespace Eft.Launcher.Services.BugReportService
{
    public enum BugReportSendingState
    {
        CollectingServerAvailabilityInfo = 0,
        SendingReport = 1
    }
    /// <summary>
    /// As with the update handler, the ref flag is passed through each handler in order, and the
    /// last write decides whether the automatic report is sent.
    /// </summary>
    public delegate void PreparingToSendAutoReportEventHandler(ref bool sendAutoReport);
}
namespace Eft.Launcher.Services.ClientLogs
{
    public interface IClientLogService
    {
        global::System.Threading.Tasks.Task SendLastLogsAsync(global::Eft.Launcher.Services.SettingsService.Branch branch);
    }
}
namespace Eft.Launcher.Services.CompressionService
{
    public interface ICompressionService
    {
        /// <summary>
        /// This method and CreateZipFromDir require a cancellation token, while ReadFileFromZip
        /// takes none and cannot be cancelled through this contract.
        /// </summary>
        global::System.Threading.Tasks.Task ExtractZipToDir(string zipFile, string dir, global::System.Threading.CancellationToken cancellationToken, global::System.Action<long, long> onProgress = null);
        global::System.Threading.Tasks.Task CreateZipFromDir(string dir, string zipFile, global::System.Threading.CancellationToken cancellationToken, global::System.Action<long, long> onProgress = null);
        global::System.IO.Stream CreateZip(global::System.Collections.Generic.IDictionary<string, string> files);
        global::System.Threading.Tasks.Task ReadFileFromZip(string zipFilePath, string fileToReadRelativePath, global::System.IO.Stream outputStream);
    }
}
namespace Eft.Launcher.Services.DialogService
{
    public enum DialogResult
    {
        Cancelled = 0,
        Positive = 1,
        Negative = 2,
        /// <summary>
        /// Ok and Positive share the value 1, so both compare equal, cannot both appear as case
        /// labels in one switch, and ToString on that value may give either name.
        /// </summary>
        Ok = Positive
    }
}
