/*
 * Holds the user on a waiting screen until the GateKeeper service reports Running, then hands off
 * through HandleRefresh. When selected, the page either hands off at once or starts a background
 * task that polls every second and updates a timestamp. Deselecting or unadvising cancels that
 * task. _cts, _backgroundTask and _taskLock are shared between the start and stop paths, and the
 * Refresh link runs the same check on demand.
 */
using CredProvider.NET.Interop2;
using GateKeeper.Common;
using GateKeeper.CredentialProviderCommon.Windows.Enums;
using GateKeeper.CredentialProviderCommon.Windows.Helpers;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace GateKeeper.CredentialProvider.Windows
{
    [ClassInterface(ClassInterfaceType.None)]
    public sealed class ServiceNotRunningPage : CredentialPage
    {
        private CancellationTokenSource _cts;

        SmallTextControl timerTextControl;

        /// <summary>
        /// Polling period in milliseconds (1000, one second); it is also the longest time the stop
        /// path waits for the task to finish.
        /// </summary>
        private const int REFRESH_INTERVAL = 1 * 1000;

        private Task _backgroundTask;
        private readonly object _taskLock = new object();


        public ServiceNotRunningPage(IGKCPContext context) : base(context) { }

        public override void OnAdvise()
        {

            base.OnAdvise();
        }

        public override void OnSelected()
        {
            // If the service is already up there is nothing to wait for, so no background task is
            // started.
            if (ServiceState == GateKeeperServiceState.Running)
            {
                HandleRefresh(nameof(ServiceNotRunningPage) + "::" + nameof(OnSelected));
            }
            else
            {
                StartBackgroundServiceStatusTask(nameof(OnSelected));
            }
            base.OnSelected();
        }

        public override void OnDeselected()
        {
            StopBackgroundServiceStatusTask(nameof(OnDeselected));
            base.OnDeselected();
        }

        public override void OnUnadvise()
        {
            StopBackgroundServiceStatusTask(nameof(OnUnadvise));
            base.OnUnadvise();
        }

        public override IEnumerable<CredentialControl> GetControls()
        {
            var refreshLink = new CommandLinkControl(this, "Refresh");
            refreshLink.Clicked += (c, e) => ManualRefresh();

            timerTextControl = new SmallTextControl(this, "");

            return new List<CredentialControl>
            {
                IconControl,
                TitleControl,
                new SmallTextControl(this, "WAITING FOR GATEKEEPER SERVICE"),
                timerTextControl,
                refreshLink
            };

        }

        public override LoginPages GetPageInfo()
        {
            return LoginPages.ServiceNotRunning;
        }

        public override LoginStructure OnLogin()
        {
            return null;
        }

        private void StartBackgroundServiceStatusTask(string incoming = "")
        {
            // Only one polling task may run; a live one is left alone and a warning is logged.
            lock (_taskLock)
            {
                if (_backgroundTask != null && !_backgroundTask.IsCompleted)
                {
                    CPLogHelper.Warn("Background service task is already running.");
                    return;
                }
            }

            // Clears any finished task and its token source left from an earlier run before new
            // ones are created.
            StopBackgroundServiceStatusTask(nameof(StartBackgroundServiceStatusTask));

            CPLogHelper.Info($"Via {incoming}");
            _cts = new CancellationTokenSource();

            _backgroundTask = Task.Run(async () =>
            {
                try
                {
                    // The loop ends when the service is Running or when cancellation is seen at
                    // this check, and both cases reach the lines after the loop. Cancellation
                    // during the delay throws TaskCanceledException instead.
                    while (ServiceState != GateKeeperServiceState.Running &&
                    !_cts.Token.IsCancellationRequested)
                    {
                        Refresh();

                        // Passing the token lets cancellation cut the one-second wait short.
                        await Task.Delay(REFRESH_INTERVAL, _cts.Token);
                    }

                    CPLogHelper.Info("Service is now running.");
                    HandleRefresh(nameof(ServiceNotRunningPage) + "::" +
                        nameof(StartBackgroundServiceStatusTask));
                }
                catch (TaskCanceledException)
                {
                    CPLogHelper.Info("Background service status task canceled.");
                }
                catch (Exception ex)
                {
                    CPLogHelper.Error(ex, "Error in BackgroundServiceStatusTask");
                }
            }, _cts.Token);
        }

        private void StopBackgroundServiceStatusTask(string incoming = "")
        {
            lock (_taskLock)
            {
                if (_cts != null)
                {
                    CPLogHelper.Info($"Via {incoming}");
                    // Cancel first so the polling loop leaves its delay, then wait up to one
                    // second for whichever finishes first, the task or the delay. The token source
                    // is disposed and both fields are cleared even if the task has not ended.
                    _cts.Cancel();
                    try
                    {
                        if (_backgroundTask != null && !_backgroundTask.IsCompleted)
                        {
                            Task.WhenAny(_backgroundTask, Task.Delay(REFRESH_INTERVAL)).Wait();
                        }
                    }
                    catch (Exception ex)
                    {
                        CPLogHelper.Error(ex, "Error stopping background task");
                    }

                    _cts.Dispose();
                    _cts = null;
                    _backgroundTask = null;
                }
            }
        }


        private void ManualRefresh()
        {
            Refresh();
        }

        private void Refresh()
        {
            // TimeOfDay is a TimeSpan, so the custom format needs escaped colons; 2:05:09 PM shows
            // as "Updated: 14:05:09".
            timerTextControl.Text = $"Updated: {DateTime.Now.TimeOfDay:hh\\:mm\\:ss}";

            if (ServiceState == GateKeeperServiceState.Running)
            {
                CPLogHelper.Info("Service is running. Redirecting to home page.");
                HandleRefresh(nameof(ServiceNotRunningPage) + "::" + nameof(Refresh));
            }
        }
    }
}
