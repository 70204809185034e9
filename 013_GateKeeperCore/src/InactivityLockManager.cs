/*
 * Locks the session after a configured idle period, using two one-shot timers that this class
 * creates and disposes. CheckInactivity restarts the idle countdown on each reported activity.
 * When the countdown ends, the lock happens at once, or after a warning and a second delay
 * countdown. Activity during that delay clears both timers and starts the idle countdown again.
 */
using GateKeeper.Common;
using GateKeeper.DBSecure.Models;
using System.Timers;

namespace GateKeeper.Core
{
    public class InactivityLockManager
    {
        /// <summary>
        /// Each field is null while its countdown is not running and holds a new Timer after each
        /// restart.
        /// </summary>
        public Timer InactivityLockTimer;
        public Timer InactivityLockDelayTimer;

        readonly IAppContext _context;

        public InactivityLockManager(IAppContext context)
        {
            _context = context;
        }

        ConnectedUser CurrentUser => _context.CurrentUser;
        GKSettings CurrentSettings => _context.CurrentSettings;
        NotificationsManager NotificationsManager => _context.NotificationsManager;
        SecurityManager SecurityManager => _context.SecurityManager;

        public void ClearAll()
        {
            ClearInactivityLockTimer();
            ClearInactivityLockDelayTimer();
        }

        /// <summary>
        /// A false isActive leaves any running timer alone, so idle time keeps accumulating toward
        /// the lock.
        /// </summary>
        public void CheckInactivity(bool isActive)
        {
            // Clears both timers when no user is connected or locking is turned off, so no
            // countdown is left pending.
            if (CurrentUser == null || CurrentSettings.InactivityLockMethod == LockMethod.None || CurrentSettings.InactivityLockTimeout == 0)
            {
                ClearAll();
                return;
            }
            if (isActive)
            {
                ClearAll();
                InitiateInactivityLockTimer();
            }
        }

        void ClearInactivityLockTimer()
        {
            InactivityLockTimer?.Stop();
            InactivityLockTimer?.Dispose();
            InactivityLockTimer = null;
        }

        void ClearInactivityLockDelayTimer()
        {
            InactivityLockDelayTimer?.Stop();
            InactivityLockDelayTimer?.Dispose();
            InactivityLockDelayTimer = null;
        }

        void InitiateInactivityLockTimer()
        {
            // The timeout is in seconds, so 300 becomes 300000 ms, and the timer fires once
            // because AutoReset is off.
            InactivityLockTimer = new Timer(CurrentSettings.InactivityLockTimeout * 1000);
            InactivityLockTimer.AutoReset = false;
            InactivityLockTimer.Elapsed += InactivityLockTimer_Elapsed;
            InactivityLockTimer.Start();
        }

        void InitiateInactivityLockDelayTimer()
        {
            LogHelper.Info("INITIATE LOCK DELAY TIMER");
            InactivityLockDelayTimer = new Timer(CurrentSettings.LockDelay * 1000);
            InactivityLockDelayTimer.AutoReset = false;
            InactivityLockDelayTimer.Elapsed += InactivityLockDelayTimer_Elapsed;
            InactivityLockDelayTimer.Start();
        }

        void InactivityLockTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            LogHelper.Info("INACTIVITY TIMER ELAPSED");
            // Settings and user are checked again because they may have changed during the wait.
            ClearAll();

            if (CurrentSettings.InactivityLockMethod == LockMethod.None || CurrentUser == null)
                return;
            // A LockDelay of zero skips the warning and the grace period.
            if (CurrentSettings.LockDelay == 0)
            {
                LockViaInactivity();
            }
            else
            {
                NotificationsManager.DepositWarningMessage($"GateKeeper will lock in {CurrentSettings.LockDelay} seconds due to inactivity. Move your mouse or use your keyboard to prevent locking.");
                InitiateInactivityLockDelayTimer();
            }

        }

        void InactivityLockDelayTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            LogHelper.Info("LOCK DELAY TIMER ELAPSED");
            ClearAll();
            LockViaInactivity();
        }

        void LockViaInactivity()
        {
            // Checked again because the delay timer can end long after the last check.
            if (CurrentSettings.InactivityLockMethod == LockMethod.None || CurrentUser == null)
                return;
            LogHelper.Info("PerformLock Called (Inactivity)");
            SecurityManager.PerformLock(CurrentSettings.InactivityLockMethod, true, "Inactivity Lock");
        }
    }
}
