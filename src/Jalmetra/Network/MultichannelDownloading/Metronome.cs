using System;
using System.Threading;

namespace Jalmetra.Network.MultichannelDownloading
{
    /// <summary>
    /// Calls the subscribers and then onTick once per Interval on its own background thread,
    /// from Start until Dispose (a tick already running still completes). Start may be called more than once.
    /// </summary>
    public class Metronome : IDisposable
    {
        private readonly Action _onTick;
        private readonly string _name;
        private readonly ManualResetEvent _stopEvent = new ManualResetEvent(false);
        private Action _subscribers;
        private Thread _thread;
        private int _started;
        private int _disposed;

        public TimeSpan Interval { get; }

        public bool IsStarted => _started != 0;

        public Metronome(TimeSpan interval, Action onTick, string name)
        {
            Interval = interval;
            _onTick = onTick;
            _name = name;
        }

        public void Subscribe(Action onTick)
        {
            lock (_stopEvent)
            {
                _subscribers += onTick;
            }
        }

        public void Start()
        {
            if (_disposed != 0 || Interlocked.Exchange(ref _started, 1) != 0)
                return;

            _thread = new Thread(Run) { IsBackground = true, Name = _name };
            _thread.Start();
        }

        private void Run()
        {
            while (!_stopEvent.WaitOne(Interval))
            {
                Action subscribers;
                lock (_stopEvent)
                {
                    subscribers = _subscribers;
                }
                subscribers?.Invoke();
                _onTick?.Invoke();
            }
        }

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) != 0)
                return;

            // The thread is not joined: a tick in flight may wait on a lock the disposer holds.
            // It ends after that tick.
            _stopEvent.Set();
        }
    }
}
