/*
 * Wraps a native SDK's lifecycle: one-time initialization with the product name and version,
 * routing of native log messages into ILogger, on-demand creation of one platform per configured
 * product, and shutdown. Every native call is queued on the injected TaskFactory, so the native
 * work runs on that factory's scheduler. InitializeAsync performs SDK initialization and logging
 * setup once. Platforms are created lazily through the indexer or by enumeration and cached by
 * product name. Stop and DisposeAsync cancel the token that was handed to each platform, and
 * disposing then schedules the native shutdown.
 */
using Jalmetra.Egs.Sdk;
using Jalmetra.Egs.Sdk.Logging;
using Jalmetra.Egs.Sdk.Platform;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using SdkLifecycleNative = EosSdkNative.SdkLifecycleNative;
using LoggingNative = EosSdkNative.LoggingNative;
using PlatformNative = EosSdkNative.PlatformNative;

[SuppressMessage("ReSharper", "InconsistentNaming")]
internal class EgsSdk : IEgsSdk, IAsyncCleanup
{
    /// <summary>
    /// Keyed by product name, with ordinal case-sensitive keys; holds each platform created by the
    /// indexer so that later lookups reuse it.
    /// </summary>
    private readonly ConcurrentDictionary<string, IEgsPlatform> _platforms = new ConcurrentDictionary<string, IEgsPlatform>();
    private readonly EgsSdkOptions _options;
    private readonly TaskFactory _taskFactory;
    private readonly ILogger _logger;
    /// <summary>
    /// Its token is given to every EgsPlatform at creation, so cancelling it here reaches all of
    /// them.
    /// </summary>
    private readonly CancellationTokenSource _cts = new CancellationTokenSource();
    /// <summary>
    /// Kept in a field so the delegate stays reachable while native code holds it as a callback; a
    /// delegate referenced only by a temporary could be garbage-collected.
    /// </summary>
    private readonly LoggingNative.LogCallback _loggingCallbackInstance;

    /// <summary>
    /// Set only after both InitializeSdk and InitializeLoggingVerbosity return; if either throws,
    /// it stays false and the next InitializeAsync starts over from Initialize.
    /// </summary>
    private bool _initialized;

    /// <summary>
    /// Blocks the caller until the platform has been created on the scheduler, or returns the
    /// cached one.
    /// </summary>
    public IEgsPlatform this[string productName] => InitPlatform(productName);

    public unsafe EgsSdk(
        IOptions<EgsSdkOptions> options,
        TaskFactory taskFactory,
        ILogger<EgsSdk> logger)
    {
        _options = options.Value;
        _taskFactory = taskFactory;
        _logger = logger;
        _loggingCallbackInstance = OnLogMessage;
    }

    public void Stop()
    {
        // Cancels the platforms' token only; the native SDK stays initialized until DisposeAsync.
        _cts.Cancel();
    }

    public Task InitializeAsync()
    {
        // The returned task faults if any native step inside InitializeOnce throws.
        return _taskFactory.StartNew(InitializeOnce);
    }

    private unsafe void InitializeSdk()
    {
        _logger.LogInformation("Call egs::Initialize() for {ProductName}/{ProductVersion}", _options.ProductName,
            _options.ProductVersion);

        // The options struct and the string buffers below are stack memory of this frame, valid
        // only until this method returns, which is after the native Initialize call.
        SdkLifecycleNative.InitializeOptions* nativeOptions = stackalloc SdkLifecycleNative.InitializeOptions[1];

        nativeOptions->ApiVersion = SdkLifecycleNative.InitializeApiVersion;

        // Each string is sized by Utf8Sizing, then encoded into a stack buffer of exactly that
        // size.
        var productNameSize = Utf8Sizing.GetUtf8BufferSize(_options.ProductName);
        byte* productName = stackalloc byte[productNameSize];
        Utf8Sizing.WriteUtf8(_options.ProductName, productName, productNameSize);
        nativeOptions->ProductName = productName;

        var productVersionSize = Utf8Sizing.GetUtf8BufferSize(_options.ProductVersion);
        byte* productVersion = stackalloc byte[productVersionSize];
        Utf8Sizing.WriteUtf8(_options.ProductVersion, productVersion, productVersionSize);
        nativeOptions->ProductVersion = productVersion;

        SdkLifecycleNative.Initialize(nativeOptions).EnsureSuccess("EGS_Initialize");

        _logger.LogInformation("egs::Initialize() done");
    }

    private void InitializeLoggingVerbosity()
    {
        // Per-category levels are applied before the callback is registered.
        foreach (var logSetting in _options.Logging)
            LoggingNative.SetLogLevel(logSetting.Key, logSetting.Value).EnsureSuccess("EGS_SetCategoryLevel");

        LoggingNative.SetCallback(_loggingCallbackInstance).EnsureSuccess("EGS_SetCallback");
    }

    private unsafe void OnLogMessage(LoggingNative.EgsLogMessage* log)
    {
        // Verbose and VeryVerbose both become Trace, and unrecognised native levels fall back to
        // Warning, so no message is dropped for lack of a mapping.
        var logLevel = log->Level switch
        {
            EgsLogLevel.Off => LogLevel.None,
            EgsLogLevel.Fatal => LogLevel.Critical,
            EgsLogLevel.Error => LogLevel.Error,
            EgsLogLevel.Warning => LogLevel.Warning,
            EgsLogLevel.Info => LogLevel.Information,
            EgsLogLevel.Verbose => LogLevel.Trace,
            EgsLogLevel.VeryVerbose => LogLevel.Trace,
            _ => LogLevel.Warning
        };

        var category = Utf8Marshaller.PtrToNullableString(log->Category);
        var message = Utf8Marshaller.PtrToNullableString(log->Message);

        _logger.Log(logLevel, "[{LogCategory}]: {LogMessage}", category, message);
    }

    private unsafe EgsPlatform InitPlatform(EgsSdkPlatformOptions options)
    {
        // The lambda runs on the scheduler's thread, so the stackalloc buffers live on that
        // thread's frame for the length of the Create call.
        var task = _taskFactory.StartNew(() =>
        {
            _logger.LogInformation("Call egs::InitializePlatform() for {ProductName}", options.ProductName);

            PlatformNative.PlatformOptions* nativeOptions = stackalloc PlatformNative.PlatformOptions[1];

            nativeOptions->ApiVersion = PlatformNative.CreateApiVersion;

            var productIdSize = Utf8Sizing.GetUtf8BufferSize(options.ProductId);
            byte* productId = stackalloc byte[productIdSize];
            Utf8Sizing.WriteUtf8(options.ProductId, productId, productIdSize);
            nativeOptions->ProductId = productId;

            var sandboxIdSize = Utf8Sizing.GetUtf8BufferSize(options.SandboxId);
            byte* sandboxId = stackalloc byte[sandboxIdSize];
            Utf8Sizing.WriteUtf8(options.SandboxId, sandboxId, sandboxIdSize);
            nativeOptions->SandboxId = sandboxId;

            var clientIdSize = Utf8Sizing.GetUtf8BufferSize(options.ClientId);
            byte* clientId = stackalloc byte[clientIdSize];
            Utf8Sizing.WriteUtf8(options.ClientId, clientId, clientIdSize);
            nativeOptions->ClientCredentials.ClientId = clientId;

            var clientSecretSize = Utf8Sizing.GetUtf8BufferSize(options.ClientSecret);
            byte* clientSecret = stackalloc byte[clientSecretSize];
            Utf8Sizing.WriteUtf8(options.ClientSecret, clientSecret, clientSecretSize);
            nativeOptions->ClientCredentials.ClientSecret = clientSecret;

            // The native struct takes the flag as an integer: 1 for server, 0 otherwise.
            nativeOptions->IsServer = options.IsServer ? 1 : 0;

            var deploymentIdSize = Utf8Sizing.GetUtf8BufferSize(options.DeploymentId);
            byte* deploymentId = stackalloc byte[deploymentIdSize];
            Utf8Sizing.WriteUtf8(options.DeploymentId, deploymentId, deploymentIdSize);
            nativeOptions->DeploymentId = deploymentId;

            nativeOptions->PlatformFlags = options.PlatformFlags;

            var platform = PlatformNative.Create(nativeOptions);

            // The platform receives the shared token so that Stop or Dispose can cancel its work.
            var sdkPlatform = new EgsPlatform(platform, options, _taskFactory, _cts.Token);

            _logger.LogInformation("egs::InitializePlatform() done, {Platform} added", options.ProductName);

            return sdkPlatform;
        });
        // Waits synchronously, so a string indexer lookup blocks until the scheduler has run the
        // creation task.
        return task.ConfigureAwait(false).GetAwaiter().GetResult();
    }

    public void Dispose()
    {
        DisposeAsync().ConfigureAwait(false).GetAwaiter().GetResult();
    }

    public ValueTask DisposeAsync()
    {
        // Cancellation happens before shutdown is queued, so platforms see the cancel first.
        _cts.Cancel();
        _cts.Dispose();
        // The ValueTask completes when the scheduled native Shutdown call returns.
        return new ValueTask(_taskFactory.StartNew<ResultCode>(SdkLifecycleNative.Shutdown));
    }

    /// <summary>
    /// Walks the configured platform options in order, creating each platform only when Current is
    /// read.
    /// </summary>
    public IEnumerator<IEgsPlatform> GetEnumerator() => new PlatformEnumerator(this, _options.Platforms);

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    private IEgsPlatform InitPlatform(string productName)
    {
        // First throws when no configured platform has this product name; the match is
        // case-sensitive. A product's platform is created once and then reused.
        return _platforms.GetOrAdd(productName, n => InitPlatform(_options.Platforms.First(po => n.Equals(po.ProductName))));
    }

    private void InitializeOnce()
    {
        // With a scheduler that runs one task at a time, initialization calls are already
        // serialised and no lock is taken. A null Scheduler gives null rather than 1 and takes the
        // locked path.
        if (_taskFactory.Scheduler?.MaximumConcurrencyLevel == 1)
            InitializeUnsafe();
        else
            // ReSharper disable once InconsistentlySynchronizedField
            lock (this) InitializeUnsafe();
    }

    private void InitializeUnsafe()
    {
        // Check-then-set, run under one of the two serialisations above, makes initialization
        // happen once.
        if (!_initialized)
        {
            InitializeSdk();
            InitializeLoggingVerbosity();
            _initialized = true;
        }
    }

    /// <summary>
    /// Each Current read goes through the indexer, which creates the platform on its first use.
    /// </summary>
    public struct PlatformEnumerator : IEnumerator<IEgsPlatform>
    {
        private readonly IEgsSdk _egsSdk;
        private readonly IEnumerator<EgsSdkPlatformOptions> _enumerator;

        /// <summary>
        /// Reading Current twice hits the cache on the second read, because the indexer stores the
        /// platform.
        /// </summary>
        public IEgsPlatform Current => _egsSdk[_enumerator.Current.ProductName];
        object IEnumerator.Current => Current;

        public PlatformEnumerator(IEgsSdk egsSdk, IList<EgsSdkPlatformOptions> platforms)
        {
            _egsSdk = egsSdk;
            _enumerator = platforms.GetEnumerator();
        }

        public bool MoveNext() => _enumerator.MoveNext();
        /// <summary>
        /// Delegates to the list's enumerator, so a reset restarts from the first configured
        /// platform.
        /// </summary>
        public void Reset() => _enumerator.Reset();
        public void Dispose()
        {
            _enumerator.Dispose();
            GC.SuppressFinalize(this);
        }
    }
}
