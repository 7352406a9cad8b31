/*
 * Keeps the latest done and size value for each file in two parallel arrays indexed by file. A
 * metronome calls Report, which adds the values up and forwards the totals only when they changed.
 * Start begins the periodic reports, and Done stops them and forces a final one.
 */
using System;
using System.Threading;
using Jalmetra.Network.MultichannelDownloading;

namespace PriteRix.Downloading
{
    /// <summary>
    /// Sums the (done, total) progress of several files and reports it once per interval while it
    /// changes, and once more on Done. A file's size may come from SetFileSize before its download
    /// reports anything.
    /// </summary>
    internal class ProgressTracker : IDisposable
    {
        private readonly Action<long, long> _onProgress;
        private readonly long[] _done;
        private readonly long[] _sizes;
        private readonly Metronome _metronome;
        /// <summary>
        /// Starting at -1 makes the first Report always fire, even when every file is still at (0,
        /// 0).
        /// </summary>
        private long _lastDone = -1;
        private long _lastTotal = -1;

        public ProgressTracker(Action<long, long> onProgress, int fileCount, TimeSpan interval)
        {
            _onProgress = onProgress;
            _done = new long[fileCount];
            _sizes = new long[fileCount];
            _metronome = new Metronome(interval, Report, nameof(ProgressTracker));
        }

        public void Start()
        {
            _metronome.Start();
        }

        public void SetFileSize(int index, long size)
        {
            // Interlocked keeps each 64-bit write atomic against the reads in Report.
            Interlocked.Exchange(ref _sizes[index], size);
        }

        public Action<long, long> GetProgressHandlerForIndex(int index)
        {
            return (done, total) =>
            {
                Interlocked.Exchange(ref _done[index], done);
                // A handler overwrites the size set earlier by SetFileSize with the total the
                // download reports.
                Interlocked.Exchange(ref _sizes[index], total);
            };
        }

        public void Done()
        {
            // The metronome is stopped before the final Report, so the last reported totals are
            // the final ones. If nothing changed since the last tick, nothing is reported.
            _metronome.Dispose();
            Report();
        }

        public void Dispose()
        {
            _metronome.Dispose();
        }

        private void Report()
        {
            // The lock keeps a metronome tick and the call from Done from interleaving their
            // updates of _lastDone and _lastTotal.
            lock (_done)
            {
                long done = 0, total = 0;
                for (var i = 0; i < _done.Length; i++)
                {
                    done += Interlocked.Read(ref _done[i]);
                    // Example: sizes 100 and 50 with 30 and 50 done gives (80, 150).
                    total += Interlocked.Read(ref _sizes[i]);
                }

                if (done == _lastDone && total == _lastTotal)
                    return;

                _lastDone = done;
                _lastTotal = total;
                _onProgress?.Invoke(done, total);
            }
        }
    }
}
