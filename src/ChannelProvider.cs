/*
 * Hands out leases on a fixed set of download channels, split into main and spare ones, and keeps
 * at most SimultaneouslyUsedChannelsLimit leases at once. Callers first try TryLeaseChannel. If
 * that fails, they block on a semaphore that starts at zero, gets a permit each time a lease is
 * revoked, and then they retry. A channel monitor switches spare channels on when its threshold is
 * reached, and it revokes leased spares when the threshold is restored. The lease count, the
 * monitor flag and the disposed flag are guarded by lock(this), and each granted channel is
 * wrapped in a LeasedChannel whose calls fail once the lease is revoked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Jalmetra.Network.MultichannelDownloading;

internal class ChannelProvider : IChannelProvider
{
    /// <summary>
    /// Starts at zero, so a waiter blocks until a revoked lease or Dispose releases a permit; one
    /// permit wakes one waiter.
    /// </summary>
    private readonly SemaphoreSlim _newChannelSemaphore = new SemaphoreSlim(0);
    /// <summary>
    /// Backing delegate for OnChannelForLeaseAppeared; it is read without a lock when raised.
    /// </summary>
    private Action _onChannelForLeaseAppeared;

    private readonly IChannelMonitor _channelQualityMonitor;
    private readonly MultichannelDownloaderOptions _downloaderOptions;
    private readonly ILogger _logger;

    private readonly IReadOnlyList<LeasableChannel> _spareChannels;
    private readonly IReadOnlyList<LeasableChannel> _mainChannels;
    /// <summary>
    /// Set while the monitor's spare threshold is reached; it lets TryLeaseChannel fall back to
    /// spare channels for any file.
    /// </summary>
    private bool _isChannelMonitorTriggered;

    private bool _isDisposed;
    // Threads blocked in WaitForLeaseChannel; Dispose waits until they have left the semaphore.
    private int _blockedWaitersCount;

    public event Action OnChannelForLeaseAppeared
    {
        // Lock-free add: builds a combined delegate and swaps it in only if the field still holds
        // the value read; if another thread changed it meanwhile, the loop retries with the newer
        // value.
        add
        {
            var currentHandler = _onChannelForLeaseAppeared;
            Action previousHandler;
            do
            {
                previousHandler = currentHandler;
                var newHandler = (Action)Delegate.Combine(previousHandler, value);
                currentHandler = Interlocked.CompareExchange(ref _onChannelForLeaseAppeared, newHandler, previousHandler);
            } while (currentHandler != previousHandler);
        }
        remove
        {
            var currentHandler = _onChannelForLeaseAppeared;
            Action previousHandler;
            do
            {
                previousHandler = currentHandler;
                var newHandler = (Action)Delegate.Remove(previousHandler, value);
                currentHandler = Interlocked.CompareExchange(ref _onChannelForLeaseAppeared, newHandler, previousHandler);
            } while (currentHandler != previousHandler);
        }
    }

    public int ChannelsCount { get; }
    /// <summary>
    /// Changed only by the channels' lease and revoke callbacks; TryLeaseChannel compares it with
    /// the limit.
    /// </summary>
    public int LeasedChannelsCount { get; private set; }

    public ChannelProvider(
        IChannelMonitor channelQualityMonitor,
        IReadOnlyCollection<IChannel> channels,
        MultichannelDownloaderOptions downloaderOptions,
        MultichannelDownloaderContext context)
    {
        // An empty set is rejected here, so later code can assume at least one channel exists.
        if (channels.Count == 0)
            throw new ChannelProviderException("List of channels to work with must have at least one channel");

        ChannelsCount = channels.Count;

        _channelQualityMonitor = channelQualityMonitor;
        _downloaderOptions = downloaderOptions;
        _logger = context.ContextLogger;

        // Shuffle randomizes the order, so FirstOrDefault in TryLeaseChannel does not favour the
        // same channel in every provider instance.
        _spareChannels = channels
            .Where(c => c.IsSpare)
            .Select(c => new LeasableChannel(c))
            .ToList()
            .Shuffle();

        _mainChannels = channels
            .Where(c => !c.IsSpare)
            .Select(c => new LeasableChannel(c))
            .ToList()
            .Shuffle();

        // Each wrapper reports leases and revocations back here, which keeps LeasedChannelsCount
        // and the semaphore permits current.
        foreach (LeasableChannel channel in _mainChannels)
        {
            channel.OnLeaseRevoked += OnChannelLeaseRevoked;
            channel.OnLeased += OnChannelLeased;
        }

        foreach (LeasableChannel channel in _spareChannels)
        {
            channel.OnLeaseRevoked += OnChannelLeaseRevoked;
            channel.OnLeased += OnChannelLeased;
        }

        _channelQualityMonitor.OnSpareNodeActivationThresholdReached += OnSpareNodeActivationThresholdReached;
        _channelQualityMonitor.OnSpareNodeActivationThresholdRestored += OnSpareNodeActivationThresholdRestored;
    }

    /// <summary>
    /// A wake-up does not guarantee a lease, because another caller may take the freed channel
    /// first. The method therefore loops until TryLeaseChannel succeeds, the token is canceled or
    /// the provider is disposed.
    /// </summary>
    public ILeasedChannel WaitForLeaseChannel(CancellationToken cancellationToken, string relativeUri, object tenant, bool isImportant)
    {
        if (TryLeaseChannel(out ILeasedChannel lease, relativeUri, tenant, isImportant))
            return lease;

        while (true)
        {
            // Counted so ReleaseAllWaiters can release enough permits and then wait for this
            // thread to leave the semaphore; the finally block decrements even on cancellation.
            Interlocked.Increment(ref _blockedWaitersCount);
            try
            {
                _newChannelSemaphore.Wait(cancellationToken);
            }
            finally
            {
                Interlocked.Decrement(ref _blockedWaitersCount);
            }
            cancellationToken.ThrowIfCancellationRequested();

            // Dispose releases permits to wake waiters, so a wake-up after disposal ends here with
            // ObjectDisposedException instead of retrying.
            CheckIsDisposed();

            if (TryLeaseChannel(out lease, relativeUri, tenant, isImportant))
                return lease;
        }
    }

    /// <summary>
    /// Same loop as WaitForLeaseChannel, but awaited; it does not touch _blockedWaitersCount, so
    /// Dispose does not wait for it to leave the semaphore.
    /// </summary>
    public async Task<ILeasedChannel> WaitForLeaseChannelAsync(CancellationToken cancellationToken, string relativeUri, object tenant, bool isImportant)
    {
        if (TryLeaseChannel(out ILeasedChannel lease, relativeUri, tenant, isImportant))
            return lease;

        while (true)
        {
            await _newChannelSemaphore.WaitAsync(cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();

            CheckIsDisposed();

            if (TryLeaseChannel(out lease, relativeUri, tenant, isImportant))
                return lease;
        }
    }

    /// <summary>
    /// Returns false when the provider is disposed or at the limit. Main channels come first, so a
    /// free main channel that can fetch the file is taken even for an important file. Otherwise a
    /// spare is tried under the conditions below. A channel that is found can still refuse
    /// TryLease, and that also yields false.
    /// </summary>
    public bool TryLeaseChannel(out ILeasedChannel leasedChannel, string relativeUri, object tenant, bool isImportant)
    {
        lock (this)
        {
            if (!_isDisposed && LeasedChannelsCount < _downloaderOptions.SimultaneouslyUsedChannelsLimit)
            {
                LeasableChannel channel = _mainChannels.FirstOrDefault(c => !c.IsLeased && c.CanDownloadFile(relativeUri));

                if (channel == null)
                {
                    // Spare channels are used for important files, after the monitor triggers, or when no main channel fits
                    if (isImportant || _isChannelMonitorTriggered || _mainChannels.All(c => !c.CanDownloadFile(relativeUri)))
                    {
                        channel = _spareChannels.FirstOrDefault(c => !c.IsLeased && c.CanDownloadFile(relativeUri));

                        // Throws only when no channel is free, none is leased and no channel at
                        // all can fetch the file, so no later revocation could free a usable one.
                        if (channel == null && LeasedChannelsCount == 0 && _mainChannels.Concat(_spareChannels).All(c => !c.CanDownloadFile(relativeUri)))
                        {
                            // No channels and no way to get one
                            _logger.LogWarning("Failing current lease attempt on file {0} because there are no channels that can possibly download this file", relativeUri);
                            // The caller may have consumed a permit to reach this point; releasing
                            // one here hands it to another waiter before this attempt fails.
                            _newChannelSemaphore.Release();
                            throw new ChannelProviderNoAvailableChannelsException("No channels available at the moment and none of the channels can possibly download a file");
                        }
                    }
                }

                if (channel != null)
                {
                    using (_logger.BeginScope(new Dictionary<string, object> { { "channel", channel } }))
                    {
                        if (channel.TryLease(tenant, isImportant))
                        {
                            leasedChannel = new LeasedChannel(channel);

                            _logger.LogTrace("Leased a channel to download file {0}", relativeUri);
                            return true;
                        }
                        _logger.LogWarning("Failed to lease a channel");
                    }
                }
            }

            leasedChannel = null;
            return false;
        }
    }

    /// <summary>
    /// Clears errors on main and spare channels alike under the lock, then raises
    /// OnChannelForLeaseAppeared after leaving it.
    /// </summary>
    public void ResetErrors()
    {
        lock (this)
        {
            foreach (LeasableChannel channel in _mainChannels.Concat(_spareChannels))
            {
                channel.ResetErrors();
            }

            _logger.LogInformation("Channel errors reset");
        }

        _onChannelForLeaseAppeared?.Invoke();
    }

    /// <summary>
    /// Raised by a LeasableChannel when it gets leased; this is the only place the count goes up.
    /// </summary>
    private void OnChannelLeased(LeasableChannel channel)
    {
        LeasedChannelsCount++;
    }

    private void OnChannelLeaseRevoked(LeasableChannel channel, ChannelRevokationReason reason)
    {
        // A null reason is logged as Unknown, so the Severity, Exception and MessageTemplate reads
        // below have a value.
        reason = reason ?? ChannelRevokationReason.Unknown;

        using (_logger.BeginScope(new Dictionary<string, object> { { "channel", channel } }))
        {
            _logger.Log(reason.Severity, reason.Exception, "Channel has just been disposed. " + reason.MessageTemplate, reason.MessageArgs);
        }
        int stillLeasedCount;

        lock (this)
        {
            // The decrement and the disposed check share the lock with TryLeaseChannel and
            // Dispose, so the count and the flag are read together.
            stillLeasedCount = --LeasedChannelsCount;

            // After Dispose the semaphore is being or has been disposed, so no permit is released
            // and no event is raised.
            if (_isDisposed)
                return;
        }

        // One permit per revoked lease wakes one blocked waiter to retry.
        _newChannelSemaphore.Release();

        // stillLeasedCount is the count of leases still held after the decrement. For
        // example, with a limit of 4 and 4 leases held, one revoke gives 3, and 3 < 4 fires the
        // event.
        if (stillLeasedCount < _downloaderOptions.SimultaneouslyUsedChannelsLimit)
            _onChannelForLeaseAppeared?.Invoke();
    }

    /// <summary>
    /// From now on TryLeaseChannel may use spares for any file; the event fires only if some spare
    /// is free and accepts a null path.
    /// </summary>
    private void OnSpareNodeActivationThresholdReached()
    {
        lock (this)
        {
            _isChannelMonitorTriggered = true;

            if (_spareChannels.Any(channel => !channel.IsLeased && channel.CanDownloadFile(null)))
                _onChannelForLeaseAppeared?.Invoke();
        }
    }

    /// <summary>
    /// Clears the flag and revokes every leased spare that is not already revoking. Monitor locks
    /// are re-entrant, so a revocation callback raised on this thread can take the same lock again.
    /// </summary>
    private void OnSpareNodeActivationThresholdRestored()
    {
        lock (this)
        {
            _isChannelMonitorTriggered = false;

            foreach (LeasableChannel channel in _spareChannels.Where(channel => channel.IsLeased && !channel.IsRevoking))
            {
                channel.Dispose(ChannelRevokationReason.SpareNodeActivationThresholdRestored);
            }
        }
    }

    /// <summary>
    /// Order matters: _isDisposed is set first, so revocations caused by disposing the channels
    /// skip the semaphore. Waiters are released before the handlers are detached and the semaphore
    /// is disposed. A second call returns at once.
    /// </summary>
    public void Dispose()
    {
        lock (this)
        {
            if (_isDisposed)
                return;

            _isDisposed = true;
            _channelQualityMonitor.OnSpareNodeActivationThresholdReached -= OnSpareNodeActivationThresholdReached;
            _channelQualityMonitor.OnSpareNodeActivationThresholdRestored -= OnSpareNodeActivationThresholdRestored;

            foreach (LeasableChannel channel in _spareChannels)
            {
                channel.Dispose();
            }

            foreach (LeasableChannel channel in _mainChannels)
            {
                channel.Dispose();
            }

            ReleaseAllWaiters();

            foreach (LeasableChannel channel in _mainChannels)
            {
                channel.OnLeaseRevoked -= OnChannelLeaseRevoked;
                channel.OnLeased -= OnChannelLeased;
            }

            foreach (LeasableChannel channel in _spareChannels)
            {
                channel.OnLeaseRevoked -= OnChannelLeaseRevoked;
                channel.OnLeased -= OnChannelLeased;
            }

            _newChannelSemaphore.Dispose();
        }
    }

    private void ReleaseAllWaiters()
    {
        // Releases until the count is above zero, then adds 10 more plus one for every thread
        // blocked in WaitForLeaseChannel, and waits until those threads have left the semaphore,
        // which is disposed next.
        while (_newChannelSemaphore.CurrentCount == 0)
        {
            _newChannelSemaphore.Release();
        }

        // To unblock all threads that are waiting after we set _isDisposed to true
        _newChannelSemaphore.Release(10 + _blockedWaitersCount);
        SpinWait.SpinUntil(() => _blockedWaitersCount == 0);
    }

    /// <summary>
    /// Throws with the runtime type name, for example "ChannelProvider".
    /// </summary>
    private void CheckIsDisposed()
    {
        if (_isDisposed)
        {
            throw new ObjectDisposedException(GetType().Name);
        }
    }
}

// Wrapper around real channel. Revokable.
internal class LeasedChannel : ILeasedChannel
{
    /// <summary>
    /// Copied at construction, so IsSpare, Endpoint and ToString keep working after the lease is
    /// revoked.
    /// </summary>
    private readonly bool _isSpare;
    private readonly Uri _endpoint;

    private readonly LeasableChannel _leasableChannel;
    /// <summary>
    /// 0 while the lease is live and 1 once it is revoked or disposed; it is an int so
    /// Interlocked.Exchange can flip it.
    /// </summary>
    private int _isDisposed;

    public event Action OnDataReadingStarted
    {
        add => CheckedLeasableChannel.OnDataReadingStarted += value;
        // Removal goes straight to the wrapped channel, so unlike add it does not throw after
        // revocation.
        remove => _leasableChannel.OnDataReadingStarted -= value;
    }

    public event Action<int> OnDataRead
    {
        add => CheckedLeasableChannel.OnDataRead += value;
        remove => _leasableChannel.OnDataRead -= value;
    }

    public event Action OnDataReadingCompleted
    {
        add => CheckedLeasableChannel.OnDataReadingCompleted += value;
        remove => _leasableChannel.OnDataReadingCompleted -= value;
    }

    public bool IsSpare => _isSpare;
    public bool IsBusy => CheckedLeasableChannel.IsBusy;

    public Uri Endpoint => _endpoint;

    public LeasedChannel(LeasableChannel leasableChannel)
    {
        if (leasableChannel == null) throw new ArgumentNullException(nameof(leasableChannel));

        _leasableChannel = leasableChannel;
        _endpoint = leasableChannel.Endpoint;
        _isSpare = leasableChannel.IsSpare;

        // Lets a revocation started on the channel itself, such as the provider disposing spares,
        // mark this wrapper disposed.
        leasableChannel.OnLeaseRevoked += OnLeaseRevoked;
    }

    public bool CanDownloadFile(string relativeUri) => CheckedLeasableChannel.CanDownloadFile(relativeUri);

    public Task<long> GetFileSizeAsync(string relativeUri, CancellationToken cancellationToken) => CheckedLeasableChannel.GetFileSizeAsync(relativeUri, cancellationToken);
    public void FillChunk(string relativeUri, IChunk chunk, CancellationToken cancellationToken) => CheckedLeasableChannel.FillChunk(relativeUri, chunk, cancellationToken);
    public void DownloadFile(string relativeUri, System.IO.Stream destinationStream, CancellationToken cancellationToken) => CheckedLeasableChannel.DownloadFile(relativeUri, destinationStream, cancellationToken);

    public void ResetErrors() => CheckedLeasableChannel.ResetErrors();
    public void AddError(Exception exception) => CheckedLeasableChannel.AddError(exception);

    /// <summary>
    /// Interlocked.Exchange lets only the first caller through, so the handler is detached and the
    /// channel disposed once per wrapper.
    /// </summary>
    public void Dispose(ChannelRevokationReason reason)
    {
        if (Interlocked.Exchange(ref _isDisposed, 1) == 0)
        {
            _leasableChannel.OnLeaseRevoked -= OnLeaseRevoked;
            _leasableChannel.Dispose(reason);
        }
    }

    public void Dispose()
    {
        Dispose(ChannelRevokationReason.Unknown);
    }

    public override string ToString()
    {
        return (IsSpare ? "SPARE " : "") + Endpoint.ToString();
    }

    /// <summary>
    /// Unlike the other channel calls, these two skip CheckedLeasableChannel and still answer after
    /// revocation.
    /// </summary>
    public bool TryGetIpAddresses(out IPAddress[] ips)
    {
        return _leasableChannel.TryGetIpAddresses(out ips);
    }

    public bool TryGetDiagnosticInfo(out IReadOnlyDictionary<string, string> diagnosticInfo)
    {
        return _leasableChannel.TryGetDiagnosticInfo(out diagnosticInfo);
    }

    private void OnLeaseRevoked(LeasableChannel leasableChannel, ChannelRevokationReason reason)
    {
        Dispose(reason);
    }

    /// <summary>
    /// Gate for every channel call that must not run on a revoked lease; it throws
    /// ChannelLeaseRevokedException once _isDisposed is 1.
    /// </summary>
    private LeasableChannel CheckedLeasableChannel
    {
        get
        {
            if (_isDisposed == 1)
                throw new ChannelLeaseRevokedException(this, $"The lease for channel {this} is revoked");

            return _leasableChannel;
        }
    }
}
