/*
 * Shows a countdown for the access lock held in the root view model's client status, and goes to
 * the home page once the lock is lifted, its end time passes, or polling fails. Initialize fixes
 * the total lock length and starts one background loop that calls UpdateAccessLockTimeLeft every
 * SCAN_INTERVAL milliseconds. The loop, OnNavigatedFrom and ExitAccessLockPage all end it through
 * StopBackgroundAccessLockStateTask, which cancels and clears the shared _cts and _backgroundTask
 * under _taskLock. ExitAccessLockPage stops the loop before it navigates home.
 */
using GateKeeper.Common;
using GateKeeper.CredentialProviderCommon.Windows.Helpers;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace GateKeeper.CredentialProviderUI.Windows.ViewModels
{
    public class AccessLockedPageViewModel : ViewModelBase
    {
        private RootViewModel _root;

        /// <summary>
        /// Null whenever no loop is held; the loop condition reads a null source as a stop, so
        /// clearing it ends the loop even without observing cancellation.
        /// </summary>
        private CancellationTokenSource? _cts;
        private Task? _backgroundTask;
        /// <summary>
        /// Milliseconds between polls, and also the longest time StopBackgroundAccessLockStateTask
        /// waits for the loop to finish.
        /// </summary>
        private const int SCAN_INTERVAL = 1000;
        /// <summary>
        /// Seconds allowed since the last successful update before the watchdog sends the user
        /// home.
        /// </summary>
        private const int BAILOUT_TIMEOUT = 10;
        private TimeSpan _accessLockTotalTime;
        private TimeSpan _accessLockTimeLeft;

        public TimeSpan AccessLockTotalTime
        {
            get => _accessLockTotalTime;
            set
            {
                _accessLockTotalTime = value;
                OnPropertyChanged(nameof(AccessLockTotalTime));
            }
        }

        public TimeSpan AccessLockTimeLeft
        {
            get => _accessLockTimeLeft;
            set
            {
                _accessLockTimeLeft = value;
                OnPropertyChanged(nameof(AccessLockTimeLeft));
            }
        }

        private readonly object _taskLock = new();

        #region Constructor

        public AccessLockedPageViewModel(RootViewModel root)
        {
            this._root = root;
        }



        #endregion Constructor

        #region Methods

        public override async void Initialize()
        {
            // Example: a lock from 10:00 to 10:15 gives 15 minutes; this value is set once here
            // and the loop does not refresh it.
            AccessLockTotalTime = _root.ClientStatus.AccessLockEndTime - _root.ClientStatus.AccessLockStartTime;
            StartBackgroundAccessLockStateTask("Initialize");

            await Task.CompletedTask;
        }

        public override async void OnNavigatedFrom()
        {
            StopBackgroundAccessLockStateTask("OnNavigatedFrom");
            ShowLoading = false;
            await Task.CompletedTask;
        }

        private void UpdateAccessLockTimeLeft()
        {
            if (_root == null || _root.ClientStatus == null)
            {
                CPLogHelper.Info("ClientStatus is null, returning to home page.");
                ExitAccessLockPage("ClientStatus is null");
                return;
            }
            // Measured against local DateTime.Now, while the watchdog uses UtcNow; with an end of
            // 10:15 and now 10:14:30 this is 30 seconds.
            AccessLockTimeLeft = _root.ClientStatus.AccessLockEndTime - DateTime.Now;
            // A negative remainder is clamped to zero, so the display never shows negative time
            // and the exit check below sees exactly zero.
            if (AccessLockTimeLeft < TimeSpan.Zero)
            {
                AccessLockTimeLeft = TimeSpan.Zero;
            }   
            // Either the lock state flag turning false or the clamped remainder reaching zero ends
            // the page.
            if (!_root.ClientStatus.AccessLockState || AccessLockTimeLeft == TimeSpan.Zero)
            {
                ExitAccessLockPage("Access lock lifted or time expired");
            }
        }

        private void StartBackgroundAccessLockStateTask(string incoming = "")
        {
            CPLogHelper.Info("Via " + incoming);
            // Only the running check is under the lock; if a live task exists, the call returns
            // and leaves it untouched.
            lock (_taskLock)
            {
                if (_backgroundTask != null && !_backgroundTask.IsCompleted)
                {
                    CPLogHelper.Info("Background access lock state task is already running.");
                    return;
                }
            }

            // Clears the token source of a finished task before a new one is created, so at most
            // one source is held.
            StopBackgroundAccessLockStateTask("StartBackgroundAccessLockStateTask"); // Ensure any previous task is stopped

            _cts = new CancellationTokenSource();
            _backgroundTask = SafeTask.Run(async () =>
            {
                CPLogHelper.Info("Background access lock state task started.");

                DateTime lastUpdate = DateTime.UtcNow;

                // Each pass updates and then sleeps on the same token, so cancellation also
                // interrupts the sleep.
                while (_cts?.Token.IsCancellationRequested == false)
                {
                    try
                    {
                        UpdateAccessLockTimeLeft();

                        // Only successful updates refresh this. The watchdog below measures from
                        // it: an update that returns 12 seconds after the last success exceeds the
                        // 10-second limit.
                        lastUpdate = DateTime.UtcNow; // update watchdog on success
                    }
                    catch (Exception ex)
                    {
                        CPLogHelper.Info($"Error in UpdateAccessLockTimeLeft: {ex}");
                        // A single failed update ends the page instead of retrying.
                        ExitAccessLockPage("Exception in UpdateAccessLockTimeLeft");
                        break;
                    }
                    finally
                    {
                        // Watchdog check — if no successful UI update for too long
                        if ((DateTime.UtcNow - lastUpdate) > TimeSpan.FromSeconds(BAILOUT_TIMEOUT))
                        {
                            CPLogHelper.Info("Watchdog timeout reached, returning to home page.");
                            ExitAccessLockPage("Watchdog timeout");
                        }
                        // After an exit has cleared the source, the delay is skipped and the loop
                        // condition ends the loop on its next check.
                        if (_cts != null)
                            await Task.Delay(SCAN_INTERVAL, _cts.Token);
                    }
                }

            }, "AccessLockedViewModel::StartBackgroundAccessLockStateTask", _cts.Token);
        }


        private void StopBackgroundAccessLockStateTask(string incoming = "")
        {
            lock (_taskLock)
            {
                if (_cts != null)
                {
                    CPLogHelper.Info("Via " + incoming);
                    _cts.Cancel();

                    // Optional: wait for task to finish gracefully with timeout
                    if (_backgroundTask != null && !_backgroundTask.IsCompleted)
                    {
                        try
                        {
                            // Blocks until whichever comes first, the loop finishing or one
                            // SCAN_INTERVAL.
                            Task.WhenAny(_backgroundTask, Task.Delay(SCAN_INTERVAL)).Wait();
                        }
                        catch (Exception ex)
                        {
                            CPLogHelper.Info("Error while stopping BackgroundAccessLockStateTask: " + ex.Message);
                        }
                    }

                    // Resetting all three lets a later start begin a fresh loop and makes repeated
                    // stop calls do nothing.
                    _cts.Dispose();
                    _cts = null;
                    _backgroundTask = null;
                }
            }
        }

        private void ExitAccessLockPage(string incoming = "")
        {
            CPLogHelper.Info("Via " + incoming);
            // The loop is stopped before navigating, so it cannot reach a zero remainder again and
            // trigger a second exit.
            StopBackgroundAccessLockStateTask("ExitAccessLockPage");
            _root.ShowHomePage();
        }

        #endregion Methods
    }
}
