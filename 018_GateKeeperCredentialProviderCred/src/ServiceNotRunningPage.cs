/*
 * Shows a waiting page until the service state becomes Running, then leaves through HandleRefresh.
 * OnSelected either leaves at once or starts a background loop that checks once a second;
 * OnDeselected and OnUnadvise stop it. The loop and the Refresh link both use Refresh, which
 * stamps the current time into the timer text and checks the state. The shared _cts and
 * _backgroundTask are cleared together when stopping.
 */
namespace GateKeeper.CredentialProviderCredUI.Windows
{
    using GateKeeper.CredentialProviderCommon.Windows.Enums;
    using GateKeeper.CredentialProviderCommon.Windows.Helpers;
    using GateKeeper.DataService.Windows;
    using System;
    using System.Collections.Generic;
    using System.Threading;
    using System.Threading.Tasks;

    [System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.None)]
    public sealed class ServiceNotRunningPage : CredentialPage
    {
        /// <summary>
        /// Created by each start, then disposed and set to null by each stop.
        /// </summary>
        private CancellationTokenSource _cts;
        private SmallTextControl timerTextControl;
        private const int REFRESH_INTERVAL = 1000;
        private Task _backgroundTask;
        /// <summary>
        /// Guards _cts and _backgroundTask between the start path and the stop path.
        /// </summary>
        private readonly object _taskLock = new object();

        public ServiceNotRunningPage(IGKCPContext context) : base(context)
        {
        }

        public override void OnAdvise()
        {
            base.OnAdvise();
        }

        public override void OnSelected()
        {
            // If the service is already running, no loop is started.
            if (ServiceState == GateKeeper.Common.GateKeeperServiceState.Running)
            {
                HandleRefresh(nameof(ServiceNotRunningPage) + "::" + nameof(OnSelected));
            }
            else
            {
                StartBackgroundServiceStatusTask("OnSelected");
            }
            base.OnSelected();
        }
        public override void OnDeselected()
        {
            // Ends polling when the page loses selection; a later OnSelected starts it again.
            StopBackgroundServiceStatusTask("OnDeselected");
            base.OnDeselected();
        }
        public override void OnUnadvise()
        {
            StopBackgroundServiceStatusTask("OnUnadvise");
            base.OnUnadvise();
        }

        public override IEnumerable<CredentialControl> GetControls()
        {
            var refreshControl = new CommandLinkControl(this, "Refresh");
            // Runs the same check as the loop, so the user need not wait for the next tick.
            refreshControl.Clicked += (e, m) =>
            {
                ManualRefresh();
            };


            // Kept in a field because Refresh writes the last-checked time into it.
            timerTextControl = new SmallTextControl(this, "");

            return new List<CredentialControl>
            {
                IconControl,
                TitleControl,
                new SmallTextControl(this, "WAITING FOR GATEKEEPER SERVICE"),
                timerTextControl,
                refreshControl
            };
        }

        public override LoginPages GetPageInfo()
        {
            return LoginPages.CLIENT_CONNECTED_SERVICE_NOT_RUNNING;
        }

        public override LoginStructure OnLogin()
        {
            return null;
        }

        private void StartBackgroundServiceStatusTask(string incoming = "")
        {
            lock (_taskLock)
            {
                // A task that has not completed is left alone, so repeated selects do not start a
                // second loop.
                if (_backgroundTask != null && !_backgroundTask.IsCompleted)
                {
                    CPLogHelper.Warn("Background service task is already running.");
                    return;
                }
            }
            // Clears any finished task and its token source before new ones are made.
            StopBackgroundServiceStatusTask("StartBackgroundServiceStatusTask");
            CPLogHelper.Info("Via " + incoming);
            _cts = new CancellationTokenSource();
            _backgroundTask = Task.Run(async () =>
            {
                try
                {
                    // If the state is already Running on entry, no Refresh runs and control goes
                    // straight to HandleRefresh.
                    while (ServiceState != GateKeeper.Common.GateKeeperServiceState.Running && !_cts.Token.IsCancellationRequested)
                    {
                        Refresh();
                        // A cancelled token makes the delay throw TaskCanceledException, which the
                        // first catch handles as a normal stop.
                        await Task.Delay(REFRESH_INTERVAL, _cts.Token);
                    }
                    CPLogHelper.Info("Service is now running.");
                    HandleRefresh(nameof(ServiceNotRunningPage) + "::" + nameof(StartBackgroundServiceStatusTask));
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
            // Cancels, then waits at most about one REFRESH_INTERVAL (1000 ms) for the loop to
            // finish.
            lock (_taskLock)
            {
                if (_cts != null)
                {
                    CPLogHelper.Info("Via " + incoming);
                    _cts.Cancel();
                    try
                    {
                        if (_backgroundTask != null && !_backgroundTask.IsCompleted)
                        {
                            // WhenAny completes with whichever ends first, the task or the delay,
                            // and does not rethrow a faulted or cancelled task.
                            Task.WhenAny(_backgroundTask, Task.Delay(REFRESH_INTERVAL)).Wait();
                        }
                    }
                    catch (Exception ex)
                    {
                        CPLogHelper.Error(ex, "Error stopping background task");
                    }
                    // All three are reset together, so the next start sees no task and builds
                    // fresh ones.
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
            // TimeOfDay is a TimeSpan, so the colons are escaped in the format; 14:05:09 shows as
            // "Updated: 14:05:09".
            timerTextControl.Text = $"Updated: {DateTime.Now.TimeOfDay:hh\\:mm\\:ss}";

            if (ServiceState == GateKeeper.Common.GateKeeperServiceState.Running)
            {
                CPLogHelper.Info("Service is running. Redirecting to home page.");

                HandleRefresh(nameof(ServiceNotRunningPage) + "::" + nameof(Refresh));
            }
        }
    }
}
