using System;
using System.Threading;
using System.Threading.Tasks;

namespace Jalmetra.Network.MultichannelDownloading
{
    /// <summary>
    /// Downloads files over the channels of its provider, one FileDownloadSession per file.
    /// Disposing it disposes the provider (and with it the channels) and the monitor.
    /// </summary>
    internal class MultichannelDownloader : IMultichannelDownloader
    {
        private readonly MultichannelDownloaderContext _context;
        private readonly IChannelProvider _channelProvider;
        private readonly MultichannelDownloaderOptions _options;
        private readonly DownloadHelper _downloadHelper;
        private int _isDisposed;

        public int Id => _context.Id;

        public event Action<IMultichannelDownloader> OnDisposing;

        public IChannelMonitor Monitor { get; }

        public MultichannelDownloader(MultichannelDownloaderContext context, IChannelMonitor monitor,
            IChannelProvider channelProvider, MultichannelDownloaderOptions options)
        {
            _context = context;
            Monitor = monitor;
            _channelProvider = channelProvider;
            _options = options;
            _downloadHelper = new DownloadHelper(context, channelProvider);
        }

        public Task<long> GetFileSizeAsync(string relativeUri, CancellationToken cancellationToken = default)
        {
            return _downloadHelper.GetFileSizeAsync(relativeUri, cancellationToken);
        }

        /// <summary>
        /// The session blocks while it waits for channels and chunks, so it runs on a pool thread.
        /// Cancelling the token disposes the session, which stops its workers.
        /// </summary>
        public Task DownloadAsync(string relativeUri, string destinationFilePath, Action<long, long> onProgress = null,
            bool tryUseMetadata = false, CancellationToken cancellationToken = default)
        {
            return Task.Run(async () =>
            {
                using (var session = new FileDownloadSession(relativeUri, destinationFilePath,
                           onProgress ?? ((done, total) => { }), _downloadHelper, _options.ChunkSize, tryUseMetadata,
                           _channelProvider, _context.ContextLogger, TimeSpan.FromMilliseconds(_options.ProgressIntervalMs)))
                using (cancellationToken.Register(session.Dispose))
                {
                    await session.StartAsync();
                    session.WaitForCompletion(cancellationToken);
                }
            }, cancellationToken);
        }

        public void ResetErrors()
        {
            _channelProvider.ResetErrors();
        }

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _isDisposed, 1) != 0)
                return;

            OnDisposing?.Invoke(this);
            _channelProvider.Dispose();
            Monitor.Dispose();
        }

        public override string ToString()
        {
            return _context.ToString();
        }
    }
}
