/*
 * Lets the user choose datacenters for matching: it gets the datacenter list from the selected
 * branch's backend service, loads the configuration page into the window, renders the list and
 * then keeps measuring each datacenter's ping on a repeating timer, pushing results to the window
 * delegate. Pings run through nested Parallel.ForEach loops that share one ParallelOptions, so
 * cancelling the single token source on closing stops both levels and detaches the timer. Apply
 * checks the chosen datacenters against their ping limits on a worker thread before storing the
 * JSON and closing the window with a positive dialog result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using Eft.Launcher.Gui.Wpf.Views;
using Eft.Launcher.Services.BackendService;
using Eft.Launcher.Services.DialogService;
using Eft.Launcher.Services.SettingsService;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using Timer = System.Timers.Timer;

namespace Eft.Launcher.Gui.Wpf.ViewModels
{
    public class MatchingConfigurationWindowViewModel : WindowViewModelBase
    {
        private readonly        ISettingsService           _settingsService;
        private readonly        IDialogService             _dialogService;
        /// <summary>
        /// Pause between the end of one ping round and the start of the next, because
        /// PingTimerOnElapsed stops the timer while a round runs.
        /// </summary>
        private const           int                        PingDelayMs = 3000;
        private readonly        Timer                      _pingTimer;
        /// <summary>
        /// Cancelled only in OnClosing; its token is shared by every ping loop and triggers
        /// CancelledTokenHandler.
        /// </summary>
        private readonly        CancellationTokenSource    _cancellationTokenSource;
        private readonly        ParallelOptions            _parallelOptions;
        private                 IMatchingConfigurationWindowDelegate? _windowDelegate;
        private                 DatacenterDto[]?           _datacenters;

        public MatchingConfigurationWindowViewModel(IServiceProvider serviceProvider) : base(serviceProvider)
        {
            _settingsService   = serviceProvider.GetRequiredService<ISettingsService>();
            _dialogService     = serviceProvider.GetRequiredService<IDialogService>();
            _pingTimer          = new Timer(PingDelayMs);
            _pingTimer.Elapsed += PingTimerOnElapsed;
            _cancellationTokenSource = new CancellationTokenSource();
            _cancellationTokenSource.Token.Register(CancelledTokenHandler);
            // The same options serve the per-datacenter and the per-address loops, so either level
            // stops on cancellation, and each loop runs at most ProcessorCount iterations at once.
            _parallelOptions    = new ParallelOptions
            {
                CancellationToken      = _cancellationTokenSource.Token,
                MaxDegreeOfParallelism = Environment.ProcessorCount
            };
        }

        private void PingTimerOnElapsed(object? sender, ElapsedEventArgs e)
        {
            // Stopping before the refresh and restarting afterwards keeps rounds from overlapping:
            // a round that takes longer than 3000 ms delays the next one instead of running
            // alongside it.
            _pingTimer.Stop();
            
            try
            {
                RefreshPings();
                
                // Not reached after cancellation, so once the window closes the timer stays
                // stopped.
                _pingTimer.Start();
            }
            catch (OperationCanceledException)
            {
                // ignored
            }
        }

        internal override async Task InitializeAsync(IWindowDelegate windowDelegate)
        {
            try
            {
                // A delegate of another type throws here and ends in the catch below, which logs
                // the error and closes the window.
                _windowDelegate = (IMatchingConfigurationWindowDelegate) (windowDelegate);

                await base.InitializeAsync(windowDelegate);

                // Datacenters must be loaded before the page loads, because RenderDatacenters
                // reads _datacenters without a null check.
                _datacenters = await _settingsService.SelectedGame.SelectedBranch.GameBackendService.GetDatacentersAsync(true);
                
                await _windowDelegate.LoadAsync(_settingsService.MatchingConfigurationPageUri.ToString());
                
                // Rendering and the first ping round run on a pool thread, so this method returns
                // without waiting for them.
                ThreadPool.QueueUserWorkItem(RenderDatacenters);
            }
            catch (Exception e)
            {
                Logger.LogError(e, "Failed to open Matching Configuration window");
                Close();
            }
        }

        private async void RenderDatacenters(object? state)
        {
            try
            {
                _windowDelegate!.RenderForm(_datacenters!);
                
                try
                {
                    RefreshPings();
                    
                    // Started only after the first round finishes, so the first timer tick comes
                    // 3000 ms after that round ends.
                    _pingTimer.Start();
                }
                catch (OperationCanceledException)
                {
                    // ignored
                }
            }
            catch (Exception e)
            {
                Logger.LogError(e, "Failed to render Datacenters");

                await _dialogService.ShowException(e);
                    
                Close();
            }
        }

        private void RefreshPings()
        {
            // Each datacenter reports to the window as soon as its own measurement finishes, so
            // SetPing is called from worker threads in no fixed order.
            Parallel.ForEach(_datacenters!, _parallelOptions, dc =>
            {
                var ping = GetMaxPing(dc);
                
                _windowDelegate!.SetPing(dc.Name, ping);
            });
        }
        
        /// <summary>
        /// Pings every address of the datacenter in parallel and reduces the results to one value:
        /// the largest round-trip time in ms among successful replies, -1 if none succeeded but at
        /// least one address returned a reply, or -2 if every address threw. For [40, -1, 70, -2]
        /// it returns 70; for [-1, -2] it returns -1; an empty address list yields -2, since All is
        /// true on an empty sequence.
        /// </summary>
        private int GetMaxPing(DatacenterDto datacenter)
        {
            var        pings       = new List<int>();
            var        unreached   = new List<IPAddress>();

            Parallel.ForEach(datacenter.IpAddresses, _parallelOptions, ip =>
            {
                // Each address adds exactly one entry to pings: a round-trip time in milliseconds,
                // or -1 or -2.
                var result = -1;
                
                try
                {
                    using var pingSender = new Ping();
                    // Send is synchronous and blocks this worker thread for up to the configured
                    // timeout.
                    var reply      = pingSender.Send(ip, _settingsService.PingTimeout);

                    switch (reply.Status)
                    {
                        case IPStatus.Success:
                            result = (int) reply.RoundtripTime;
                            
                            break;
                            
                        default:
                            result = -1;
                            
                            break;
                    }

                    if (reply.Status != IPStatus.Success)
                    {
                        Logger.LogDebug("Failed to ping {DatacenterName} ({DatacenterAddress}): {Reason}", datacenter.Name, ip, reply.Status);
                    }
                }
                catch (Exception e)
                {
                    Logger.LogTrace(e, "Failed to ping {DatacenterAddress} from {DatacenterName}", ip, datacenter.Name);
                    
                    lock (unreached)
                    {
                        unreached.Add(ip);
                    }

                    result = -2;
                }

                // List<T> is not thread-safe, so both lists are written only under a lock inside
                // the parallel loop.
                lock (pings)
                {
                    pings.Add(result);
                }
            });
            
            // Checked after the loop, so this is logged once per datacenter rather than once per
            // address.
            if (unreached.Any())
            {
                Logger.LogInformation("{DatacenterName} contains unreached IP addresses", datacenter.Name);
            }
            
            /* Return the maximum value */
            if (pings.All(p => p == -2)) return -2;
            if (pings.All(p => p < 0)) return -1;
            
            return pings.Where(p => p >= 0).Max();
        }

        protected override void OnClosing()
        {
            _pingTimer.Stop();
            // Cancelling makes a round that is still running throw OperationCanceledException from
            // Parallel.ForEach, which both callers of RefreshPings swallow.
            _cancellationTokenSource.Cancel();
            
            base.OnClosing();
        }

        private void ValidateMatchingMatrix(string json)
        {
            // Takes the first property of the JSON object and reads the children of its value as
            // datacenter names, e.g. {"dcs":["A","B"]} yields A and B.
            var datacenters = JObject.Parse(json).First.First.Values<string>();
            
            foreach (var datacenter in datacenters)
            {
                /* Check if this is a valid datacenter first */
                var dc = _datacenters!.First(a => a.Name == datacenter);

                /* If this datacenter has no ping time limitations, we can simply ignore it, it's free to select by definition */
                if (dc.MaxPingTime <= 0) continue;

                // A fresh measurement taken on the calling thread rather than the value last shown
                // in the window.
                var ping = GetMaxPing(dc);

                if (ping > dc.MaxPingTime)
                    throw new JalmetraException(JalmetraExceptionCode.YouCannotSelectThisDatacenterBecauseItHasTooLongResponseTimeForYourRegion, datacenter);
            }
        }

        public void Apply(string json)
        {
            LogJsDotNetCall(json);
            
            // Runs on a pool thread so the JavaScript caller returns at once, while validation
            // pings may take up to the ping timeout.
            ThreadPool.QueueUserWorkItem(async _ =>
            {
                try
                {
                    await ExecuteSingleQueueOperation(async token =>
                    {
                        /* Validate matching matrix first */
                        ValidateMatchingMatrix(json);
                        
                        /* Apply matching matrix and close the window */
                        _windowDelegate!.MatchingConfiguration = json;
                        
                        // DialogResult is set through the dispatcher so the assignment runs on the
                        // UI thread.
                        await Application.Current.Dispatcher.InvokeAsync(() =>
                        {
                            _windowDelegate!.DialogResult = true;
                        });
                        
                        _windowDelegate!.Close();
                    }, nameof(Apply));
                }
                catch (Exception e)
                {
                    // An exception thrown during validation skips storing and closing, so the user
                    // sees the error and the window stays open.
                    await _dialogService.ShowException(e);
                }
            });
        }

        private void CancelledTokenHandler()
        {
            // Runs when OnClosing cancels the token; detaching the handler keeps later ticks from
            // starting new rounds.
            _pingTimer.Stop();
            _pingTimer.Elapsed -= PingTimerOnElapsed;
        }
    }
}
