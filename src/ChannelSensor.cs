/*
 * Estimates one channel's throughput as a moving average over a window of metronome ticks. Channel
 * events add read byte counts into an accumulator, and each tick drains it into a fixed-size
 * sample queue; Speed is the window sum divided by the window's length in seconds.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Jalmetra.Network.MultichannelDownloading;

class ChannelSensor : IChannelSensor
{
    public IChannel Channel { get; }
    
    public bool IsActive { get; private set; }
    
    public int Speed { get; private set; }

    private readonly Metronome _metronome;
    private readonly Queue<int> _samples;
    private readonly int _numberOfSamples;

    private int _sum;
    private int _accumulator;
    
    public ChannelSensor(IChannel channel, int timeCoverageSec, Metronome metronome)
    {
        Channel = channel;
        _metronome = metronome;
        // Window length in ticks: for example, 5 seconds at a 1-second interval gives 5 samples.
        _numberOfSamples = (int) Math.Ceiling(timeCoverageSec / _metronome.Interval.TotalSeconds);
        _samples = new Queue<int>(_numberOfSamples);

        channel.OnDataReadingStarted += OnDataReadStarted;
        channel.OnDataRead += OnDataRead;
        
        _metronome.Subscribe(OnMetronomeTick);
    }

    private void OnDataReadStarted()
    {
        IsActive = true;
    }

    private void OnDataRead(int bytesFilled)
    {
        // Added atomically because the tick drains the same field with Interlocked.Exchange.
        Interlocked.Add(ref _accumulator, bytesFilled);
    }
    
    private void OnMetronomeTick()
    {
        if (Channel.IsBusy)
        {
            IsActive = true;
        }

        // This is an atomic read. A channel that has read no data and is not busy becomes inactive
        // with speed 0, and its sample window is left as it was.
        if (Interlocked.CompareExchange(ref _accumulator, 0, 0) > 0)
        {
            IsActive = true;
        }
        else if (!Channel.IsBusy)
        {
            IsActive = false;
            Speed = 0;
            return;
        }

        UpdateAverageSpeed();
    }

    private void UpdateAverageSpeed()
    {
        lock (_samples)
        {
            var newSample = Interlocked.Exchange(ref _accumulator, 0);
            _sum += newSample;
            
            if (_samples.Count == _numberOfSamples)
            {
                var sampleOut = _samples.Dequeue();
                _sum -= sampleOut;
            }

            _samples.Enqueue(newSample);
            // For example, samples of 1000 and 2000 at a 1-second interval give 3000 / 2 / 1 =
            // 1500 per second; the first division is integer division.
            Speed = (int) (_sum / _samples.Count / _metronome.Interval.TotalSeconds);
        }
    }
}
