/*
 * Locks the workstation for the connected user and then updates the state that depends on the
 * lock. PerformLock first cancels the BLE lock delay timer and the inactivity timers. It then
 * stops with no lock if there is no user, if the method is Disabled, if the session is inactive
 * (checked only outside Mono), or if the user connected less than LOCK_AFTER_UNLOCK_TIME seconds
 * ago and the lock was not forced. After a successful lock it records the event, notifies, reports
 * to the external API, updates statistics in the background and disconnects the user.
 */
using GateKeeper.API;
using GateKeeper.BLE;
using GateKeeper.Common;
using GateKeeper.DBSecure;
using GateKeeper.DBSecure.Models;
using LockMethod = GateKeeper.Common.LockMethod;
using GateKeeper.Native.Windows;
using System;
using System.Threading.Tasks;

namespace GateKeeper.Core
{
    /// <summary>
    /// Manages physical workstation security operations and locking mechanisms.
    /// </summary>
    public class SecurityManager
    {
        private readonly IAppContext _context;
        private UserManager UserManager => _context.UserManager;
        private ConnectedUser CurrentUser => _context.CurrentUser;
        private ExternalApiManager ExternalApiManager => _context.ExternalApiManager;
        private InactivityLockManager InactivityLockManager => _context.InactivityLockManager;
        private DepositEventManager DepositEventManager => _context.DepositEventManager;
        private NotificationsManager NotificationsManager => _context.NotificationsManager;
        private BLEManager BLEManager => _context.BLEManager;
        private GKStats CurrentStats => _context.CurrentStats;
        private DBAccessSecure DBAccessSecure => _context.DBAccessSecure;

        public SecurityManager(IAppContext context)
        {
            _context = context;
        }

        /// <summary>
        /// Grace period in seconds after connecting. Within it, only a forced (button) lock goes
        /// ahead.
        /// </summary>
        private const int LOCK_AFTER_UNLOCK_TIME = 30;

        /// <summary>
        /// Executes physical lock commands and updates all connected state, statistics, and UI.
        /// </summary>
        /// <param name="method">The method used to perform the lock (Windows lock, logoff, etc.).</param>
        /// <param name="button">Whether the lock was triggered forcefully by a hardware device.</param>
        /// <param name="reason">A text reason for the log and notifications.</param>
        internal void PerformLock(LockMethod method, bool button, string reason)
        {
            // Reads the user once, so every later step works on this same object. That includes
            // the background task, which may still be running after DisconnectUser.
            var currentUser = CurrentUser;

            LogHelper.Info("Locking via " + reason + ", LockMethod: " + method + ", Button/Forced: " + button);

            // The timers are cleared before any early return, so even a skipped lock cancels
            // pending delayed or inactivity locks.
            BLEManager.ClearLockDelayTimer();
            InactivityLockManager?.ClearAll();

            if (currentUser == null)
            {
                LogHelper.Warn("Cannot lock, no user is connected");
                return;
            }

            if (method == LockMethod.Disabled)
            {
                LogHelper.Warn("Lock method is disabled, not performing lock");
                return;
            }

            // Check if the session is active (Mono has no WTS sessions to ask: the lock goes on to its method)
            if (Type.GetType("Mono.Runtime") == null && !GateKeeperApps.IsSessionActive)
            {
                return;
            }

            // Skip locking shortly after connecting unless forced
            double secondsConnected = LOCK_AFTER_UNLOCK_TIME;
            if (currentUser.ConnectTime != null)
            {
                // If ConnectTime is null, the value stays at 30, and 30 < 30 is false, so the lock
                // goes ahead. For example, a user connected 12 seconds ago with button false gives
                // 12 < 30, and the method returns without locking. With button true, the same user
                // is locked.
                secondsConnected = (DateTime.Now - currentUser.ConnectTime).TotalSeconds;
            }

            if (secondsConnected < LOCK_AFTER_UNLOCK_TIME && !button)
                return;

            // Try to lock the computer
            try
            {
                // An unknown method or a thrown exception returns before any event, stats or
                // disconnect. The user then stays connected and nothing is recorded.
                switch (method)
                {
                    case LockMethod.Windows:
                        GateKeeperApps.LaunchLockWorkstation();
                        break;
                    case LockMethod.Disconnect:
                        NativeMethods.DisconnectSession();
                        break;
                    case LockMethod.WindowsScreen:
                        GateKeeperApps.LaunchScreenLock();
                        break;
                    case LockMethod.Signout:
                        NativeMethods.Logoff();
                        break;
                    default:
                        LogHelper.Warn("Unknown lock method: " + method);
                        return;
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error(ex, "Error performing lock");
                return;
            }

            // This is reached only after the lock action itself succeeded.
            BLEManager.SetQuickUnlockDevice(button);

            DepositEventManager.DepositEvent(EventType.Lock, new LogDataObject { Message = reason });
            NotificationsManager.DepositSuccessMessage("GateKeeper Locked Computer: " + reason);

            // Update API
            if (method == LockMethod.Windows || method == LockMethod.Disconnect || method == LockMethod.Signout)
            {
                // Only Windows, Disconnect and Signout are reported to the API. A WindowsScreen
                // lock is recorded and notified locally but not sent.
                var user = new UserInfo
                {
                    ID = currentUser.UserID,
                    DisplayName = currentUser.UserName,
                    DeviceAddress = currentUser.DeviceIdentifier,
                    DeviceType = (int)currentUser.DeviceType,
                    DeviceSerial = currentUser.SerialNumber,
                    Email = currentUser.Email,
                    EmployeeId = currentUser.EmployeeId
                };
                ExternalApiManager.UpdateLockEvents(user);
            }

            try
            {
                // Fire-and-forget, so PerformLock goes on to DisconnectUser without waiting.
                // Errors inside the task are logged by the inner catch. The outer catch covers
                // only starting the task.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        if (currentUser.ConnectTime != null)
                        {
                            CurrentStats.DailyTimeSecuredMinutes += (DateTime.Now - currentUser.ConnectTime).TotalMinutes;
                        }

                        // This lock is counted before the rollover check, so on a rollover it goes
                        // into TotalLocks rather than the new day.
                        CurrentStats.DailyLocks++;
                        // Rolls over once at least a full day has passed since
                        // LastDailyAccumulation. For example, at 25 hours, the daily counters are
                        // added to the totals, set to zero, and the timestamp is reset to now. At
                        // 23 hours they keep accumulating.
                        if ((DateTime.Now - CurrentStats.LastDailyAccumulation).TotalDays >= 1)
                        {
                            CurrentStats.TotalKeystrokesSaved += CurrentStats.DailyKeystrokesSaved;
                            CurrentStats.TotalTimeSecuredMinutes += CurrentStats.DailyTimeSecuredMinutes;
                            CurrentStats.TotalLocks += CurrentStats.DailyLocks;
                            CurrentStats.TotalUnlocks += CurrentStats.DailyUnlocks;

                            CurrentStats.DailyKeystrokesSaved = 0;
                            CurrentStats.DailyTimeSecuredMinutes = 0;
                            CurrentStats.DailyLocks = 0;
                            CurrentStats.DailyUnlocks = 0;
                            CurrentStats.LastDailyAccumulation = DateTime.Now;
                            LogHelper.Info("Daily statistics reset");
                        }

                        // Stats are saved before the upload is requested, so a failed save skips
                        // the upload through the catch.
                        await DBAccessSecure.UpdateAsync(CurrentStats);

                        // Upload stats to server async
                        GateKeeper.Core.Manager.Instance.UploadStatsToServer();
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Error(ex, "Error updating lock events or stats");
                    }
                });
            }
            catch (Exception) { }

            // Runs only when the lock action succeeded, and it can run while the stats task is
            // still pending.
            UserManager.DisconnectUser();
        }
    }
}
