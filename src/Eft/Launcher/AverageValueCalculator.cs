/*
 * Estimates transfer speed and time remaining from byte totals that the caller reports.
 * SetProgress stores the latest total and starts a one-second timer. On each tick, the growth
 * since the previous tick becomes a bytes-per-second sample, and the recent samples are averaged
 * into CurrentSpeed and SecondsLeft. Both read -1 until a tick can compute them, and Dispose stops
 * the timer and resets them to -1.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Timers;

namespace Eft.Launcher
{
    public sealed class AverageValueCalculator : IDisposable
    {
        private const int MaxSampleCount = 20;
        private readonly Queue<double> _speedSamples = new Queue<double>(MaxSampleCount);
        /// <summary>
        /// The one-second interval means each per-tick delta is already a bytes-per-second figure.
        /// </summary>
        private readonly System.Timers.Timer _timer = new System.Timers.Timer(1000);
        private int _secondsLeft;
        private int _currentSpeed;
        public readonly double FileSize;
        private double _bytesTransferred;
        private double _previousBytesTransferred;

        public int SecondsLeft
        {
            get => _secondsLeft;
            private set => _secondsLeft = value;
        }

        public int CurrentSpeed
        {
            get => _currentSpeed;
            set => _currentSpeed = value;
        }

        public AverageValueCalculator(double fileSize, double bytesTransferred)
        {
            FileSize = fileSize;
            _bytesTransferred = bytesTransferred;
            // Setting the baseline to the starting total keeps the first sample from counting
            // bytes transferred before this instance existed.
            _previousBytesTransferred = bytesTransferred;
            SecondsLeft = -1;
            CurrentSpeed = -1;
            _timer.Elapsed += OnTimerElapsed;
        }


        private void OnTimerElapsed(object sender, ElapsedEventArgs e)
        {
            // Timer callbacks run on thread-pool threads and can overlap, so the queue and the
            // baseline are only touched under this lock.
            lock (_speedSamples)
            {
                // Old samples are dropped before the new one is added, so the average follows only
                // recent ticks.
                while (_speedSamples.Count > MaxSampleCount)
                {
                    _speedSamples.Dequeue();
                }

                var bytesTransferred = _bytesTransferred;
                var delta = bytesTransferred - _previousBytesTransferred;
                _previousBytesTransferred = bytesTransferred;
                _speedSamples.Enqueue(delta);
                var averageSpeed = _speedSamples.Average();
                CurrentSpeed = (int)averageSpeed;
                var bytesLeft = FileSize - bytesTransferred;
                // For example, FileSize 1000 with 400 transferred and an average of 100 gives 600
                // / 100 = 6 seconds; a zero average leaves -1.
                SecondsLeft = averageSpeed > 0.0
                    ? (int)TimeSpan.FromSeconds(bytesLeft / averageSpeed).TotalSeconds
                    : -1;
            }
        }

        public void SetProgress(double bytesTransferred)
        {
            // Once the timer is disposed, Start throws ObjectDisposedException, which is
            // swallowed, so the new total is not stored.
            try
            {
                _timer.Start();
                _bytesTransferred = bytesTransferred;
            }
            catch (ObjectDisposedException)
            {
            }
        }

        public void Dispose()
        {
            try
            {
                _timer.Stop();
                _timer.Dispose();
            }
            catch
            {
                // ignored
            }

            _bytesTransferred = 0.0;
            SecondsLeft = -1;
            CurrentSpeed = -1;
        }
    }
}
