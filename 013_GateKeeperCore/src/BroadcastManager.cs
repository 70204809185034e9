/*
 * Polls the other managers on a schedule and publishes their results through EventPublisher. Start
 * builds the job list and launches one background loop that wakes every 200 ms and hands each job
 * whose NextRun has passed to its own thread-pool task without awaiting it. Stop cancels that
 * loop's token and clears the list. Most jobs republish a manager's current state every one or
 * five seconds, while the BLE touch and quick-unlock jobs poll faster and drop repeats inside
 * two-second windows. Start and Stop share _lock and _started, so repeated calls to either are
 * ignored.
 */
using GateKeeper.Common;
using GateKeeper.Core.NPServer;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace GateKeeper.Core
{
    public class BroadcastManager
    {
        private readonly IAppContext _appContext;

        private SettingsManager SettingsManager => _appContext.SettingsManager;
        private UserManager UserManager => _appContext.UserManager;
        private UserCredentialsManager UserCredentialsManager => _appContext.UserCredentialsManager;
        private UserDevicesManager UserDevicesManager => _appContext.UserDevicesManager;
        private ApplicationsManager ApplicationsManager => _appContext.ApplicationsManager;
        private EventPublisher EventPublisher => _appContext.EventPublisher;
        private BLEManager BLEManager => _appContext.BLEManager;

        /// <summary>
        /// Guards Start and Stop only; the scheduler loop does not take it.
        /// </summary>
        private readonly object _lock = new object();
        /// <summary>
        /// Created in Start; RunWatcher reads its token, so it must exist before StartScheduler
        /// runs.
        /// </summary>
        private CancellationTokenSource _cts;
        private bool _started;

        // Constants
        const int JOB_DELAY_1S = 1000;
        const int JOB_DELAY_5S = 5000;

        // Token touch suppression window:
        // The same token touched twice within this window will only be published once
        private readonly Dictionary<string, DateTime> _touchedTokens = new Dictionary<string, DateTime>(StringComparer.Ordinal);
        private readonly TimeSpan _touchSuppressWindow = TimeSpan.FromSeconds(2);

        // Quick unlock suppression window (global)
        private readonly TimeSpan _quickUnlockSuppressWindow = TimeSpan.FromSeconds(2);

        /// <summary>
        /// MinValue lets the first detected quick-unlock device publish at once.
        /// </summary>
        private DateTime _quickUnlockLastPublished = DateTime.MinValue;

        private readonly List<Job> _jobs = new List<Job>();
        /// <summary>
        /// One scheduled publish action with its base interval and the UTC time it is next due.
        /// </summary>
        private class Job
        {
            public string Name;
            public int BaseIntervalMs;
            public Func<Task> ActionAsync;

            /// <summary>
            /// The delay between runs is BaseIntervalMs times Multiplier; nothing here sets it
            /// above 1.
            /// </summary>
            public int Multiplier = 1;           // current interval multiplier
            /// <summary>
            /// Defaults to construction time, so every job is due on the scheduler's first tick.
            /// </summary>
            public DateTime NextRun = DateTime.UtcNow;
        }

        public BroadcastManager(IAppContext appContext)
        {
            _appContext = appContext;
        }

        // Start listening for events.
        public void Start()
        {
            lock (_lock)
            {
                if (_started)
                    return;
                _started = true;

                _cts = new CancellationTokenSource();

                LogHelper.Info("PubSubManager starting...");

                // Each job property builds a new Job on every read, so a restart gets fresh
                // instances due immediately.
                _jobs.Clear();
                _jobs.Add(HeartbeatJob);
                _jobs.Add(SettingsJob);
                _jobs.Add(CurrentUserJob);
                _jobs.Add(CredentialsJob);
                _jobs.Add(DevicesJob);
                _jobs.Add(ApplicationsJob);
                _jobs.Add(NotificationsJob);
                _jobs.Add(ClientStatusJob);
                _jobs.Add(TokenTouchJob);
                _jobs.Add(QuickUnlockJob);

                // Must follow the creation of _cts, since RunWatcher throws without it.
                StartScheduler();

                LogHelper.Info("PubSubManager started.");
            }
        }

        // Stop listening for events and release resources.
        public void Stop()
        {
            lock (_lock)
            {
                if (!_started)
                    return;
                LogHelper.Info("PubSubManager stopping...");

                try
                {
                    // Cancel and dispose cancellation token
                    _cts.Cancel();
                    // Errors from Cancel or Dispose are swallowed so the state reset below still
                    // runs.
                    _cts.Dispose();
                }
                catch
                {
                    // Ignore cleanup errors
                }

                _started = false;
                _cts = null;
                // With the list empty, the loop has nothing left to fire even before it observes
                // cancellation.
                _jobs.Clear();
                LogHelper.Info("PubSubManager stopped.");
            }
        }

        /// <summary>
        /// Unified Publish Scheduler
        /// </summary>
        private void StartScheduler()
        {
            // The task RunWatcher returns is not kept; the loop ends only through the cancellation
            // token.
            RunWatcher(async ct =>
            {
                LogHelper.Info($"Unified Publish Scheduler started.");
                while (!ct.IsCancellationRequested)
                {
                    try
                    {
                        // Cancellation makes Delay throw; the outer catch swallows it and the
                        // while condition then ends the loop.
                        await Task.Delay(200, ct); // Fast tick loop at 200ms intervals
                        var now = DateTime.UtcNow;

                        foreach (var job in _jobs)
                        {
                            try
                            {
                                if (now >= job.NextRun)
                                {
                                    // NextRun is set from this tick's time, not from completion,
                                    // and only checked every 200 ms. Example: a 250 ms job fires
                                    // at 0, is due at 250, fires at the 400 ms tick, is due at
                                    // 650, fires at 800, so it effectively runs every 400 ms.
                                    RunJob(job); // Run publish job asynchronously
                                    job.NextRun = now.AddMilliseconds(job.BaseIntervalMs * job.Multiplier); // Schedule next execution
                                }
                            }
                            catch(Exception ex)
                            {
                                LogHelper.Error(ex, $"Scheduler loop error for job {job.Name}");
                                // A failing job is still pushed back one interval, so it is not
                                // retried on every tick.
                                job.NextRun = now.AddMilliseconds(job.BaseIntervalMs * job.Multiplier); // Reschedule on error
                            }
                        }
                    }
                    catch
                    {
                        // Ignore scheduler errors
                    }
                }
                LogHelper.Info($"Unified Publish Scheduler stopped.");
            });
        }

        // Run a job asynchronously without awaiting
        private void RunJob(Job job)
        {
            // The task is discarded; failures surface only through the log below, with the
            // exception message.
            _ = Task.Run(async () =>
            {
                try
                {
                    // A null ActionAsync yields null here, and awaiting it throws, which the catch
                    // below logs.
                    await job.ActionAsync?.Invoke();
                }
                catch (Exception ex)
                {
                    LogHelper.Error($"Publish job {job.Name} failed::{ex.Message}");
                }
            });
        }

        /// <summary>
        /// Helper to run a watcher function on a background Task with cancellation support.
        /// </summary>
        protected Task RunWatcher(Func<CancellationToken, Task> watcherFunc)
        {
            if (_cts == null)
                throw new InvalidOperationException("PubSubManager is not started.");

            var token = _cts.Token;
            // The token is also passed to Task.Run, so if it is already cancelled the watcher
            // never starts.
            return Task.Run(() => watcherFunc(token), token);
        }

        #region Job Definitions

        private Job HeartbeatJob => new Job
        {
            Name = "Heartbeat",
            BaseIntervalMs = JOB_DELAY_1S,
            ActionAsync = async () =>
            {
                // Publishes a plain success each second.
                EventPublisher.HeartbeatAsync(Result.Success());
            }
        };

        private Job SettingsJob => new Job
        {
            Name = "SettingsUpdated",
            BaseIntervalMs = JOB_DELAY_5S,
            ActionAsync = async () =>
            {
                var result = await SettingsManager.ReqHandler_GetSettings();
                EventPublisher.SettingsUpdatedAsync(result);
            }
        };

        private Job CurrentUserJob => new Job
        {
            Name = "CurrentUserUpdated",
            BaseIntervalMs = JOB_DELAY_1S,
            ActionAsync = async () =>
            {
                var result = await UserManager.ReqHandler_GetCurrentUser();
                EventPublisher.CurrentUserUpdatedAsync(result);
            }
        };

        private Job CredentialsJob => new Job
        {
            Name = "CredentialsUpdated",
            BaseIntervalMs = JOB_DELAY_5S,
            ActionAsync = async () =>
            {
                var result = await UserCredentialsManager.ReqHandler_GetCredentials();
                EventPublisher.CredentialsUpdatedAsync(result);
            }
        };

        private Job DevicesJob => new Job
        {
            Name = "DevicesUpdated",
            BaseIntervalMs = JOB_DELAY_5S,
            ActionAsync = async () =>
            {
                var result = await UserDevicesManager.ReqHandler_GetAllDevices();
                EventPublisher.DevicesUpdatedAsync(result);
            }
        };

        private Job ApplicationsJob => new Job
        {
            Name = "ApplicationsUpdated",
            BaseIntervalMs = JOB_DELAY_5S,
            ActionAsync = async () =>
            {
                var result = await ApplicationsManager.ReqHandler_GetAppFilters();
                EventPublisher.ApplicationsUpdatedAsync(result);
            }
        };

        private Job NotificationsJob => new Job
        {
            Name = "NotificationsUpdated",
            BaseIntervalMs = JOB_DELAY_1S,
            ActionAsync = async () =>
            {
                var result = await SettingsManager.ReqHandler_GetNotification();
                // Nothing is published unless a notification with a non-empty message exists, so
                // empty results are not sent every second.
                if (result == null || !result.Succeeded || result.Data == null || string.IsNullOrEmpty(result.Data.Message))
                    return;

                EventPublisher.NotificationsUpdatedAsync(result);
            }
        };

        private Job ClientStatusJob => new Job
        {
            Name = "ClientStatusUpdated",
            BaseIntervalMs = JOB_DELAY_1S,
            ActionAsync = async () =>
            {
                var result = await SettingsManager.ReqHandler_GetClientStatus();
                EventPublisher.ClientStatusUpdatedAsync(result);
            }
        };

        private Job TokenTouchJob => new Job
        {
            Name = "TouchedToken",
            BaseIntervalMs = 250,
            ActionAsync = () =>
            {
                var now = DateTime.UtcNow;
                // A null or empty device list returns before the dictionary is touched, so old
                // entries stay until a tick that sees devices.
                var devices = BLEManager.GetTouchingDevices()?.ToList();
                if (devices == null || devices.Count == 0)
                    return Task.CompletedTask;

                lock (_touchedTokens)
                {
                // Process each touching device token with suppression logic
                foreach (var token in devices)
                {
                    if (string.IsNullOrEmpty(token))
                        continue;

                    // If we've recently published this token, update timestamp but don't republish
                    if (_touchedTokens.TryGetValue(token, out var prevSeen) && (now - prevSeen) <= _touchSuppressWindow)
                    {
                        // Refresh timestamp
                        _touchedTokens[token] = now;
                        continue;
                    }

                    _touchedTokens[token] = now;

                    var result = Result<string>.Success(token);
                    EventPublisher.TokenTouchedAsync(result);
                }

                // Cleanup old tokens
                var tokensCopy = _touchedTokens
                .Where(kvp => (now - kvp.Value) > _touchSuppressWindow)
                .Select(kvp => kvp.Key)
                .ToList();

                foreach (var tk in tokensCopy)
                    _touchedTokens.Remove(tk);

                // Set an explicit cap
                if (_touchedTokens.Count > 100)
                    _touchedTokens.Clear();
                }

                return Task.CompletedTask;
            }
        };

        private Job QuickUnlockJob => new Job
        {
            Name = "QuickUnlockDeviceAvailable",
            BaseIntervalMs = 300,
            ActionAsync = async () =>
            {
                var device = BLEManager.TryDetectQuickUnlockDevice();
                if (device == null)
                    return;

                // Suppress repeated publishing
                if ((DateTime.UtcNow - _quickUnlockLastPublished) <= _quickUnlockSuppressWindow)
                    return;

                // The timestamp is taken before publishing, so the two-second window starts
                // whether or not the publish call completes.
                _quickUnlockLastPublished = DateTime.UtcNow;

                var result = Result<QuickUnlockObject>.Success(device);
                EventPublisher.QuickUnlockDeviceAvailableAsync(result);
            }
        };

        #endregion
    }
}
