/*
 * Decides when spare channels should be brought in or released, based on the combined speed
 * reported by per-channel sensors. One metronome drives both the ChannelSensor instances and this
 * monitor's tick, which sums their speeds and moves a signed countdown. A positive countdown
 * counts low-speed ticks down; at zero it flips to the negative timeout and raises the activation
 * event. A negative countdown counts high regular-speed ticks up; at zero it resets to the
 * positive timeout and raises the restore event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jalmetra.Network.MultichannelDownloading;
using Microsoft.Extensions.Logging;

class SpareNodeMonitor : IChannelMonitor
{
    /// <summary>
    /// Fixed at one second, so each countdown step is one second and SpareNodeThresholdTimeoutSec
    /// counts ticks.
    /// </summary>
    private static readonly TimeSpan _metronomeInterval = TimeSpan.FromSeconds(1);

    public event Action OnSpareNodeActivationThresholdReached;
    public event Action OnSpareNodeActivationThresholdRestored;
    public event Action<IChannel> OnConnectionBreakingThresholdReached;

    public IReadOnlyCollection<IChannelSensor> Sensors { get; }
    
    public int Speed { get; private set; }

    private readonly MultichannelDownloaderOptions _options;
    private readonly ILogger _logger;
    private readonly Metronome _metronome;

    /// <summary>
    /// The sign marks the phase: positive before activation, negative after it, and -1 after an
    /// interruption. With a timeout of 3, low-speed ticks give 2, 1, then 0 becomes -3 and
    /// activation fires; high-speed ticks then give -2, -1, then 0 becomes 3 and restore fires.
    /// </summary>
    private int _thresholdCountdown;

    public SpareNodeMonitor(
        MultichannelDownloaderOptions options,
        IReadOnlyCollection<IChannel> channels,
        MultichannelDownloaderContext context)
    {
        _options = options;
        _logger = context.ContextLogger;

        // Sensors average over at least five seconds, even when the timeout is shorter.
        var sensorCoverageSec = Math.Max(_options.SpareNodeThresholdTimeoutSec, 5);
        
        _metronome = new Metronome(
            _metronomeInterval,
            OnMetronomeTick,
            StringTable.grq(5027));

        Sensors = channels
            .Select(c => new ChannelSensor(c, sensorCoverageSec, _metronome))
            .ToArray();

        _thresholdCountdown = options.SpareNodeThresholdTimeoutSec;

        // Started last, after Sensors is assigned, because the tick iterates over Sensors.
        _metronome.Start();
    }
    
    private void OnMetronomeTick()
    {
        try
        {
            var decreaseCountdown = false;
            var increaseCountdown = false;
            // Stays true only if no non-spare channel can download.
            var interrupt = true;

            var speed = 0;
            var regularSpeed = 0;
            
            foreach (var sensor in Sensors)
            {
                if (!sensor.Channel.IsSpare && sensor.Channel.CanDownloadFile(null))
                {
                    interrupt = false;
                }

                if (sensor.IsActive)
                {
                    speed += sensor.Speed;

                    decreaseCountdown = true;
                    if (!sensor.Channel.IsSpare)
                    {
                        regularSpeed += sensor.Speed;
                    }
                }
                else if (!sensor.Channel.IsSpare && sensor.Channel.CanDownloadFile(null))
                {
                    increaseCountdown = true;
                }
            }

            Speed = speed;

            if (interrupt)
            {
                // If no regular channel can download, activation fires at once unless the
                // countdown is already in the negative phase.
                if (_thresholdCountdown >= 0)
                {
                    _thresholdCountdown = -1;

                    _logger.LogInformation("Spare node activation interrupted.");
                    OnSpareNodeActivationThresholdReached?.Invoke();
                }

                return;
            }

            // With no active sensor, the countdown returns to the positive timeout without raising
            // the restore event, even from the negative phase.
            if (!decreaseCountdown)
            {
                _logger.LogTrace("All channels are idle. Speed: {Speed}.", speed.ToHumanReadableSize());
                _thresholdCountdown = _options.SpareNodeThresholdTimeoutSec;
                return;
            }

            if (_thresholdCountdown > 0)
            {
                // Moving toward activation needs total speed below the threshold and no idle but
                // available regular channel; otherwise the countdown resets to the full timeout.
                if (speed < _options.SpareNodeActivationThreshold && !increaseCountdown)
                {
                    _thresholdCountdown--;

                    _logger.LogTrace("Low speed ({Speed}). Countdown: {Countdown}.",
                        speed.ToHumanReadableSize(), _thresholdCountdown);

                    if (_thresholdCountdown == 0)
                    {
                        _thresholdCountdown = -_options.SpareNodeThresholdTimeoutSec;
                        _logger.LogInformation("Countdown threshold has been reached.");
                        OnSpareNodeActivationThresholdReached?.Invoke();
                    }
                }
                else if (_thresholdCountdown != _options.SpareNodeThresholdTimeoutSec)
                {
                    _thresholdCountdown = _options.SpareNodeThresholdTimeoutSec;
                    _logger.LogTrace("Low speed interruption ({Speed}). Countdown: {Countdown}.",
                        speed.ToHumanReadableSize(), _thresholdCountdown);
                }
            }
            else if (increaseCountdown)
            {
                _thresholdCountdown = _options.SpareNodeThresholdTimeoutSec;
                _logger.LogTrace("Increase countdown speed {Speed}. Countdown: {Countdown}.",
                    speed.ToHumanReadableSize(), _thresholdCountdown);
            }
            else if (regularSpeed > _options.SpareNodeActivationThreshold)
            {
                _thresholdCountdown++;
                _logger.LogTrace("High speed {Speed}. Countdown: {Countdown}.", speed.ToHumanReadableSize(),
                    _thresholdCountdown);

                if (_thresholdCountdown == 0)
                {
                    _thresholdCountdown = _options.SpareNodeThresholdTimeoutSec;
                    _logger.LogInformation("Countdown threshold has been restored.");
                    OnSpareNodeActivationThresholdRestored?.Invoke();
                }
            }
            else if (_thresholdCountdown != -_options.SpareNodeThresholdTimeoutSec)
            {
                _thresholdCountdown = -_options.SpareNodeThresholdTimeoutSec;
                _logger.LogTrace("Low speed interruption ({Speed}). Countdown: {Countdown}.", speed.ToHumanReadableSize(),
                    _thresholdCountdown);
            }
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Monitoring error.");
        }
    }

    public void Dispose()
    {
        _metronome.Dispose();
    }
}
