using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
#if DRYIOC
using DryIoc;
#endif
using Jalmetra.Network.MultichannelDownloading;

/// <summary>
/// Downloads a single file in chunks over multiple leased channels, which are working with a shared chunks queue.
/// </summary>
internal class FileDownloadSession : IDisposable {
    private static int _lastId;
    private readonly string _relativeUrl;
    private readonly string _destinationFilePath;
    private readonly DownloadHelper _downloadHelper;
    private readonly int _defaultChunkSize;
    private readonly bool _tryUseMetadata;
    private readonly IChannelProvider _channelProvider;
    private readonly ILogger _logger;
    private Stream _outputStream;
    private DownloadChunkMap _chunkMap;
    private ConcurrentQueue<IChunk> _chunksQueue;
    private readonly CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();
    private readonly ProgressReporter _progressReporter;
    private readonly ManualResetEventSlim _finishedEvent = new ManualResetEventSlim();
    private readonly ManualResetEventSlim _unnecessaryWorkerShouldStopFlagEvent = new ManualResetEventSlim();
    private int _runningWorkers;
    private Exception? _exception;

    public int Id { get; } = Interlocked.Increment(ref _lastId);

    public FileDownloadSession(
        string relativeUri,
        string destinationFilePath,
        Action<long, long> onProgress,
        DownloadHelper helper,
        int defaultChunkSize,
        bool tryUseMetadata,
        IChannelProvider channelProvider,
        ILogger logger,
        TimeSpan progressInterval)
    {
        _relativeUrl = relativeUri ?? throw new ArgumentNullException(nameof(relativeUri));
        _destinationFilePath = destinationFilePath;
        _downloadHelper = helper;
        _defaultChunkSize = defaultChunkSize;
        _tryUseMetadata = tryUseMetadata;
        _channelProvider = channelProvider ?? throw new ArgumentNullException(nameof(channelProvider));
        _logger = logger;

        _progressReporter = new ProgressReporter(onProgress, progressInterval);
    }

    public void Dispose()
    {
        // Dispose runs from several paths (worker failure, revocation failure, caller), so an
        // already-cancelled token marks it as done and makes repeat calls return at once.
        if (_cancellationTokenSource.IsCancellationRequested)
            return;

        // Unsubscribing before cancelling keeps a newly available channel from starting fresh
        // workers while the session shuts down.
        _channelProvider.OnChannelForLeaseAppeared -= OnChannelForLeaseAppearedHandler;
        _cancellationTokenSource.Cancel();
        _progressReporter.Dispose();
        // Queued chunks that no worker has taken are released here; chunks held by running workers
        // are released by those workers.
        while (_chunksQueue?.TryDequeue(out var chunk) ?? false)
            chunk.Dispose();
        // The output stream is closed only after the workers stop, or waits out the 15-second
        // limit, so no worker writes to a closed stream.
        WaitUntilAllWorkersStopped();
        // Both events are set so any thread blocked in WaitForMetadata or WaitForCompletion wakes
        // up after disposal.
        _unnecessaryWorkerShouldStopFlagEvent.Set();
        _finishedEvent.Set();
        _outputStream?.Dispose();
        _logger.LogDebug("({ThreadId}) Disposed", Id);
    }

    internal async Task StartAsync()
    {
        this._logger.LogDebug("({ThreadId}) prepares the output stream for {RelativeUrl}", this.Id, this._relativeUrl);
        // The server-reported size is the default; metadata, when present and different, replaces
        // it.
        var fileSize = await this._downloadHelper.GetFileSizeAsync(
                this._relativeUrl,
                this._cancellationTokenSource.Token);
        MultichannelFileMetadata? metadata = null;
        if (this._tryUseMetadata)
        {
            if (this._downloadHelper.TryReadMetadata(
                    this._relativeUrl,
                    this._defaultChunkSize,
                    fileSize,
                    out metadata,
                    this._cancellationTokenSource.Token))
            if (metadata.FleSize != fileSize)
            {
                this._logger.LogWarning("Server returned the file size {ServerSize}, but metadata says that it should be {MetadataFileSize}", fileSize, metadata.FleSize);
                fileSize = metadata.FleSize;
            }
        }
        _progressReporter.SetFileSize(fileSize);
        // The guard comes after the size lookups, so a second call still makes those requests
        // before it throws.
        if (this._outputStream != null)
            throw new InvalidOperationException("Second call of PrepareAsync method is not allowed");
        // Existence is checked before the file is opened, because OpenOrCreate would create it and
        // hide whether partial progress can be resumed.
        var previouslyExisted = File.Exists(this._destinationFilePath);
        using (var stream = new FileStream(this._destinationFilePath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
        {
            // The file is only grown, never shrunk, so the chunk-state data kept in a partly
            // downloaded file past the payload stays intact until TrimToFileSize.
            if (stream.Length < fileSize)
                stream.SetLength(fileSize);
        }

        // Failing to make the file sparse is not fatal; the download continues, and only the cost
        // of extending the file differs.
        if (!SparseFileHelper.TryMakeSparse(this._destinationFilePath))
            this._logger.LogWarning("No sparse support for the destination file");
        this._outputStream = new FileStream(this._destinationFilePath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        if (previouslyExisted)
        {
            try
            {
                // Reopening an existing file resumes from the chunk state saved in it; if that
                // state can't be read, a fresh map is created and every chunk downloads again.
                this._chunkMap = DownloadChunkMap.Open(this._outputStream, fileSize);
            }
            catch (MultichannelDownloaderFilePostfixException ex)
            {
                this._logger.LogWarning(ex, "({ThreadId}) Couldn't extract chunks info from partially downloaded file. Re-creating ChunkBuffer", Id);
                this._chunkMap = DownloadChunkMap.Create(this._outputStream, fileSize, this._defaultChunkSize);
            }
        }
        else
            this._chunkMap = DownloadChunkMap.Create(this._outputStream, fileSize, this._defaultChunkSize);

        // The check runs only when metadata carries checksums; one checksum is expected per chunk,
        // so a different count means the chunk layout disagrees with the server.
        if (metadata?.Checksums?.Length != null && metadata.Checksums.Length != this._chunkMap.Chunks.Count)
        {
            this._logger.LogError(
                "Calculated size({FileSize}) differs from the Content-Length provided by the server({ContentLength}) while master chunk has chunkSize {MasterChunkSize} and other chunks must have the size of {TargetChunkSize}. Chunk checksums count is {ChunkChecksumsCount} while initial chunks count is {ChunkChecksumsCount}({ThreadId})",
                metadata.FleSize,
                fileSize,
                metadata.ChunkSize,
                _defaultChunkSize,
                metadata.Checksums.Length,
                this._chunkMap.Chunks.Count,
                this.Id);
            //we know for sure that something is wrong - it is definitely better to fail now, than to download a lot of garbage data.
            throw new MultichannelDownloadingException("Wrong number of checksums is reported by server", null);
        }

        this._logger.LogInformation(
            "({ThreadId}) Preparing download queue of the file \"{DestinationFilePath}\"",
            this.Id,
            this._destinationFilePath);
        this._chunksQueue = new ConcurrentQueue<IChunk>();
        var completedChunksNumber = 0;
        var totallyCompletedBytes = 0L;
        int toDownloadChunksCount = 0;
        long toDownloadChunksSize = 0;
        foreach (var chunk in _chunkMap.Chunks)
        {
            // Chunks already filled count toward progress at once and are not queued again.
            if (chunk.IsFilled)
            {
                _progressReporter.AddBytes(chunk.ChunkSize);
                completedChunksNumber++;
                totallyCompletedBytes += chunk.ChunkSize;
                continue;
            }
            int? checksum = null;
            if (metadata?.Checksums != null)
            {
                // If the index is outside the checksum array, the chunk is still queued, just with
                // no checksum.
                if (metadata.Checksums.Length > chunk.ChunkIndex)
                {
                    checksum = metadata.Checksums[chunk.ChunkIndex];
                }
                else
                {
                    _logger.LogError("{ChunkIndex} out of bounds, ({ThreadId})",
                        chunk.ChunkIndex, Id);
                }
                
            }
            var chunkBuffer = new ChunkBuffer(chunk.ChunkIndex, chunk.Offset, chunk.ChunkSize, checksum);
            _chunksQueue.Enqueue(chunkBuffer);
            // Every chunk has to be registered before StartReporting; ProgressReporter throws once
            // its metronome has started.
            _progressReporter.AddChunk(chunkBuffer);
            toDownloadChunksCount++;
            toDownloadChunksSize += chunk.ChunkSize;
        }
        _progressReporter.StartReporting();
        this._logger.LogDebug("({ThreadId}) has already completed {CompletedChunksCount} chunks ({TotallyCompletedBytes}), {ToDownloadChunksCount} chunks are left to download({ToDownloadChunksSize})",
            Id,
            completedChunksNumber,
            totallyCompletedBytes.ToHumanReadableSize(),
            toDownloadChunksCount,
            toDownloadChunksSize.ToHumanReadableSize());
        // With no chunk left to fetch (an empty file, or a resumed one already complete) no worker
        // would ever finish the session, so it is finished here.
        if (_chunkMap.RemainingChunks == 0)
        {
            _chunkMap.TrimToFileSize(_outputStream);
            _progressReporter.ReportProgress();
            _finishedEvent.Set();
            _unnecessaryWorkerShouldStopFlagEvent.Set();
            return;
        }
        // Subscribing only after the queue is filled keeps a channel event from starting workers
        // on an empty or half-built queue.
        this._channelProvider.OnChannelForLeaseAppeared += OnChannelForLeaseAppearedHandler;
        this.InvokeWorkersManager();
    }

    internal void WaitForMetadata(CancellationToken cancellationToken)
    {
        _logger.LogDebug("({ThreadId}) waits for finish", Id);
        _finishedEvent.Wait(cancellationToken);
    }

    internal void WaitForCompletion(CancellationToken cancellationToken)
    {
        _logger.LogTrace("({ThreadId}) throws if exception registered", Id);
        // This blocks until every chunk is written, or until a failure to lease channels sets the
        // event. It then sets the finished event so WaitForMetadata waiters wake too.
        _unnecessaryWorkerShouldStopFlagEvent.Wait(cancellationToken);
        if (!_finishedEvent.IsSet)
        {
            _finishedEvent.Set();
        }
        cancellationToken.ThrowIfCancellationRequested();
        // A stored worker failure is thrown before the cancellation check, so callers see the
        // cause and not just a cancellation.
        if (_exception is not null)
            throw _exception;
        _cancellationTokenSource.Token.ThrowIfCancellationRequested();
    }

    private bool IsNotCanceledAndHasChunks()
    {
        var token = _cancellationTokenSource.Token;
        if (token.IsCancellationRequested)
            return false;

        return _chunksQueue.Count > 0;
    }

    private void InvokeWorkersManager()
    {
        if (!IsNotCanceledAndHasChunks())
            return;

        // The lock makes the lease loop and the _runningWorkers count consistent across the
        // channel event, the last finishing worker and StartAsync.
        lock (this)
        {
            try
            {
                // Leasing continues while chunks remain and channels are available, so a queue of
                // N chunks starts at most as many workers as there are free channels.
                while (IsNotCanceledAndHasChunks() && _channelProvider.TryLeaseChannel(out var channel, _relativeUrl, this, false))
                {
                    _runningWorkers++;
                    // If queueing fails, the worker count and the lease are rolled back, since no
                    // thread will ever call DoChannelRevokation for that channel.
                    if (!ThreadPool.QueueUserWorkItem(WorkingThread, channel))
                    {
                        _runningWorkers--;
                        channel.Dispose();
                        _logger.LogError("Failed to start the worker thread, making sure it finishes ({ThreadId})", Id);
                    }
                }
            }
            catch (ChannelProviderNoAvailableChannelsException ex)
            {
                // Running out of channels ends the whole session: the error is stored and both
                // events are set so that waiters return and throw it.
                _exception = ex;
                _finishedEvent.Set();
                _unnecessaryWorkerShouldStopFlagEvent.Set();
            }
        }
    }

    private void UnnecessaryWorkingThreadMustFinish()
    {
        lock (this)
        {
            // The lock together with the IsSet check makes only the first worker that sees an
            // empty queue log this and set the event.
            if (_finishedEvent.IsSet)
                return;

            _logger.LogDebug("No chunks are left for new workers, the unnecessary ones must finish ({ThreadId})", Id);
            _finishedEvent.Set();
        }
    }

    private void WorkingThread(object state)
    {
        var channel = state as ILeasedChannel;
        try
        {
            // A pool thread can be named only once on .NET Framework; a second set throws.
            if (Thread.CurrentThread.Name == null)
                Thread.CurrentThread.Name = "DownloadingThread for: " + channel.Endpoint.Host;

            _cancellationTokenSource.Token.ThrowIfCancellationRequested();

            while (_chunksQueue.TryDequeue(out var chunkToDownload))
            {
                // The chunk just dequeued may have been the last one; the worker still downloads
                // it, but it signals that no more work is coming.
                if (!IsNotCanceledAndHasChunks())
                {
                    UnnecessaryWorkingThreadMustFinish();
                }
                bool allChunksDownloaded;
                try
                {
                    channel.FillChunk(_relativeUrl, chunkToDownload, _cancellationTokenSource.Token);
                    chunkToDownload.EnsureChecksum();
                    // Writing the chunk, recording it as done and reading the remaining count
                    // share one lock, so exactly one worker sees RemainingChunks reach 0.
                    lock (_outputStream)
                    {
                        chunkToDownload.PourOut(_outputStream);
                        _chunkMap.MarkChunkDone(chunkToDownload, _outputStream);
                        allChunksDownloaded = _chunkMap.RemainingChunks == 0;
                    }
                }
                catch (ChunkChecksumException exception)
                {
                    channel.AddError(exception);
                    // A failed chunk goes back on the queue before the error moves on, so another
                    // channel can retry it and no chunk is lost.
                    _chunksQueue.Enqueue(chunkToDownload);
                    channel.TryGetIpAddresses(out var ipAddresses);
                    channel.TryGetDiagnosticInfo(out var diagnosticInfo);
                    using (_logger.BeginScope(new Dictionary<string, object>
                           {
                               { "LastTwoUsedIpAddresses", ipAddresses.Select(ip => ip.ToString()) },
                               { "DiagnosticInfo", diagnosticInfo }
                           }))
                    {
                        _logger.LogError(
                            "{Channel} has failed to provide a correct chunk {Chunk} related to {Uri} ({ThreadId})",
                            channel,
                            chunkToDownload,
                            _relativeUrl,
                            Id);
                    }
                    // Rethrowing ends this worker; the outer handler decides, through
                    // HandleException, whether only this channel is revoked or the whole session
                    // fails.
                    throw;
                }
                catch
                {
                    _chunksQueue.Enqueue(chunkToDownload);
                    throw;
                }

                chunkToDownload.Dispose();

                if (allChunksDownloaded)
                {
                    try
                    {
                        lock (_outputStream)
                        {
                            // Only after the last chunk is written is the file trimmed to its
                            // payload size, which drops the chunk-state data stored past it.
                            _chunkMap.TrimToFileSize(_outputStream);
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Failed to finalize the downloaded file ({ThreadId})", Id);
                        throw;
                    }
                    // Starting the metronome and reporting at once makes the caller see the final
                    // byte count without waiting a full interval.
                    _progressReporter.StartMetronome();
                    _progressReporter.ReportProgress();
                    _logger.LogDebug("All the chunks are downloaded ({ThreadId})", Id);
                    _unnecessaryWorkerShouldStopFlagEvent.Set();
                }
            }

            // A worker reaches this only after it finds the queue empty, so the channel is
            // returned as no longer needed.
            DoChannelRevokation(channel, ChannelRevokationReason.TheNeedIsExhausted);
        }
        catch (Exception ex)
        {
            var revocationReason = _downloadHelper.ClassifyException(ex);
            DoChannelRevokation(channel, revocationReason);
            // Lower-severity reasons just drop this channel, and the remaining workers or future
            // leases carry on; UriIsRevoked and above fail the session.
            if (revocationReason.Severity >= ChannelRevokationReasonSeverity.UriIsRevoked)
            {
                _exception = new MultichannelDownloadingException("Couldn't download the chunk", ex);
                Dispose();
            }
        }
    }

    private void DoChannelRevokation(
        ILeasedChannel channel,
        ChannelRevokationReason revokationReason)
    {
        try
        {
            var isTheLastWorker = false;
            lock (this)
            {
                // Decrementing under the same lock as InvokeWorkersManager makes exactly one
                // thread see the count reach zero.
                isTheLastWorker = --_runningWorkers == 0;
            }
            channel.Dispose(revokationReason);
            // The last worker to stop tries to lease again, so chunks requeued after a failure
            // still get downloaded even though no worker is left.
            if (isTheLastWorker)
                TransferFromDownloadingStateToPostDownloadingState();
        }
        catch (Exception ex)
        {
            // Only the first failure is kept and triggers Dispose; later failures during shutdown
            // are ignored.
            if (_exception is null)
            {
                _exception = ex;
                Dispose();
            }
        }
    }

    private void TransferFromDownloadingStateToPostDownloadingState()
    {
        _logger.LogDebug("The last working thread is managing the state of the working system({ThreadId})", Id);
        InvokeWorkersManager();
    }

    private void OnChannelForLeaseAppearedHandler()
    {
        InvokeWorkersManager();
    }

    private void WaitUntilAllWorkersStopped()
    {
        // Waiting is capped at 15 seconds; on timeout Dispose logs and goes on, closing the stream
        // anyway.
        if (!SpinWait.SpinUntil(NoWorkersAreRunning, TimeSpan.FromSeconds(15)))
        {
            _logger.LogError("All the workers must have finished their work until now ({ThreadId})", Id);
        }
    }

    private bool NoWorkersAreRunning() => _runningWorkers == 0;
}

/// <summary>
/// this class is watching dwn progress of multiple streams
/// and calls into callback once per progress interval when the progress has changed
/// </summary>
internal class ProgressReporter : IDisposable {
    private readonly Action<long, long> _onProgress;
    private readonly List<IChunk> _downloadingChunks = new();
    private readonly Metronome _metronome;
    private long _sizeOfDataInAlreadyDownloadedChunks;
    private long _totalSize;
    private long _lastReportedProgress;

    public ProgressReporter(Action<long, long> progressCallback, TimeSpan progressInterval)
    {
        _onProgress = progressCallback;
        _metronome = new Metronome(progressInterval, ReportProgress, "DownloadProgress");
    }

    public void SetFileSize(long fileSize)
    {
        _totalSize = fileSize;
    }

    public void AddBytes(long bytes)
    {
        Interlocked.Add(ref _sizeOfDataInAlreadyDownloadedChunks, bytes);
    }

    public void AddChunk(IChunk chunk)
    {
        // The list is read by the metronome callback with no lock, so it must stay fixed once
        // reporting begins.
        if (_metronome.IsStarted)
        {
            throw new InvalidOperationException($"Adding chunks to {nameof(ProgressReporter)} is possible before {nameof(StartReporting)} method call");
        }
        _downloadingChunks.Add(chunk);
    }

    public void StartReporting()
    {
        _metronome.Start();
    }

    public void StartMetronome()
    {
        _metronome.Start();
    }

    public void ReportProgress()
    {
        // Completed chunks count as a flat total; chunks still downloading add their BytesFilled,
        // so partial progress shows between reports. For example, 3 MB done plus two chunks at 0.5
        // MB each reports 4 MB.
        var progress = _sizeOfDataInAlreadyDownloadedChunks +
            _downloadingChunks.Sum(c => c.BytesFilled);

        // Exchange stores the new value and returns the old one, so the callback fires only when
        // progress has changed since the last report.
        if (Interlocked.Exchange(ref _lastReportedProgress, progress) != progress)
            _onProgress(progress, _totalSize);
    }

    public void Dispose()
    {
        _metronome.Dispose();
    }
}

namespace Jalmetra.Network.MultichannelDownloading {
    /// <summary>A stream that reports the bytes read.</summary>
    /// <remarks>
    /// This class acts as a proxy to an underlying base stream.
    /// </remarks>
    public class ProgressStream : Stream
    {
        private readonly Stream _innerStream;
        private readonly Action<int>? _readCallback;

        public override bool CanRead => _innerStream.CanRead;

        public override bool CanSeek => _innerStream.CanSeek;

        public override bool CanWrite => _innerStream.CanWrite;

        public override long Length => _innerStream.Length;

        public override long Position { 
            get => _innerStream.Position; 
            set => _innerStream.Position = value; 
        }

        /// <summary>
        /// Creates a new ProgressStream that gives notifications on read operations.
        /// </summary>
        /// <param name="originalStream">The base stream used to read, write, and seek over.</param>
        /// <param name="readCallback">The callback notifying the progress of the operation.</param>
        public ProgressStream(Stream originalStream, Action<int>? readCallback)
        {
            _innerStream = originalStream;
            _readCallback = readCallback;
        }

        public override void Flush()
        {
            _innerStream.Flush();
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            var readCount = _innerStream.Read(buffer, offset, count);
            // The callback gets the actual count read, which is 0 at the end of the stream, not
            // the requested count.
            _readCallback?.Invoke(readCount);
            return readCount;
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            return _innerStream.Seek(offset, origin);
        }

        public override void SetLength(long value)
        {
            _innerStream.SetLength(value);
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            _innerStream.Write(buffer, offset, count);
        }
    }

    /// <summary>
    /// Ugly hack to speedup initial file size calculation making unnecessary
    /// zeroing of newly expanded space.
    /// </summary>
    public class SparseFileHelper {
        private const uint FSCTL_SET_SPARSE = 0x000900C4;

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool DeviceIoControl(
            IntPtr hDevice,
            uint dwIoControlCode,
            IntPtr lpInBuffer,
            uint nInBufferSize,
            IntPtr lpOutBuffer,
            uint nOutBufferSize,
            out uint lpBytesReturned,
            IntPtr lpOverlapped);

        public static bool TryMakeSparse(string filePath) {
            try {
                // The file is opened with no sharing, so this only works while no other handle to
                // it is open; StartAsync calls it between closing one stream and opening the next.
                using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) {
                    return DeviceIoControl(
                        fs.SafeFileHandle.DangerousGetHandle(),
                        FSCTL_SET_SPARSE,
                        IntPtr.Zero, 0,
                        IntPtr.Zero, 0,
                        out _,
                        IntPtr.Zero
                    );
                }
            }
            catch {
                return false;
            }
        }
    }
}

#if DRYIOC // DryIocContainerExtensions bridges to DryIoc, which is not used (the container is Microsoft.Extensions.DependencyInjection); nothing calls it.
namespace Eft.Launcher {
    public static class DryIocContainerExtensions
    {
        internal static void RegisterServiceDescriptor(this IContainer container, ServiceDescriptor descriptor)
        {
            // The descriptor kinds are checked in order: type, then factory, then instance. Only
            // the first non-null one is registered.
            if (descriptor.ImplementationType != null)
            {
                // Implementation type registration
                IReuse reuse;
                switch (descriptor.Lifetime)
                {
                    case Microsoft.Extensions.DependencyInjection.ServiceLifetime.Scoped:
                        // A scoped service falls back to a singleton when it is resolved with no
                        // open scope.
                        reuse = Reuse.ScopedOrSingleton;
                        break;
                    case Microsoft.Extensions.DependencyInjection.ServiceLifetime.Singleton:
                        reuse = Reuse.Singleton;
                        break;
                    // Transient and any other lifetime value are registered with no reuse.
                    default:
                        reuse = Reuse.Transient;
                        break;
                }
                container.Register(
                    descriptor.ServiceType,
                    descriptor.ImplementationType,
                    reuse
                );
            }
            else if (descriptor.ImplementationFactory != null)
            {
                // Factory delegate registration
                IReuse reuse;
                switch (descriptor.Lifetime)
                {
                    case Microsoft.Extensions.DependencyInjection.ServiceLifetime.Scoped:
                        reuse = Reuse.ScopedOrSingleton;
                        break;
                    case Microsoft.Extensions.DependencyInjection.ServiceLifetime.Singleton:
                        reuse = Reuse.Singleton;
                        break;
                    default:
                        reuse = Reuse.Transient;
                        break;
                }
                container.RegisterDelegate(
                    true,
                    descriptor.ServiceType,
                    descriptor.ImplementationFactory,
                    reuse
                );
            }
            else
            {
                // Instance registration
                container.RegisterInstance(
                    true,
                    descriptor.ServiceType,
                    descriptor.ImplementationInstance
                );
            }
        }
    }
}
#endif

// very dumb parsing
public static class EgsArgs 
{
    private static readonly Dictionary<string, string?> _dict;

    static EgsArgs() {
        // Arguments are split on spaces only, so a quoted value that contains a space is broken
        // into separate entries.
        _dict = Environment.CommandLine?
            .Split([' '])
            .Where(s=> !string.IsNullOrEmpty(s))
            .Select(s => s.Trim('"', ' '))
            .Select(s => s.Split(['='], 2))
            .ToDictionary(parts => parts[0].TrimStart('-').Trim(),
                    parts => parts.Length > 1 
                        ? parts[1].Trim('"', ' ') 
                        : null
                ) ?? new Dictionary<string, string?>();
    }
    
    /// <summary>
    /// This checks only that the key is present; a bare flag with a null value still counts as
    /// enabled.
    /// </summary>
    public static bool IsEnabled => _dict.TryGetValue("egs", out var _);
    /// <summary>
    /// Key lookups are case-sensitive, because the dictionary uses the default string comparer.
    /// </summary>
    public static string? Game => _dict.TryGetValue("fac", out var val ) ? val : null;

    public static string? AuthPassword => _dict.TryGetValue("AUTH_PASSWORD", out var val) ? val : null;
    public static string? EpicUsername => _dict.TryGetValue("epic_username", out var val) ? val : null;
    public static string? EpicLocale => _dict.TryGetValue("epic_locale", out var val) ? val : null;
    public static string? EpicUserId => _dict.TryGetValue("epic_userid", out var val) ? val : null;
    public static string? SandboxId => _dict.TryGetValue("epic_sandboxid", out var val) ? val : null;
    public static string? DeploymentId => _dict.TryGetValue("epic_deploymentid", out var val) ? val : null;
}
