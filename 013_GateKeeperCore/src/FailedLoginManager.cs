/*
 * Counts failed logins in the secure database and, once a configured threshold is reached, puts
 * the machine into an access-lock state that clears itself after a set number of seconds.
 * IncrementFailedLoginAttempts stores one record per failure and compares the record count with
 * AccessLockThreshold. Reaching the threshold sets the lock fields in the shared settings, posts
 * the state to the server and starts a one-shot timer. When that timer fires, or when
 * ClearFailedLoginAttempts is called, the lock fields are reset and all attempt records are
 * deleted. Initiate either resumes an unexpired lock or clears a stale one.
 */
using GateKeeper.Common;
using GateKeeper.Core.HubAccess;
using GateKeeper.DBSecure;
using GateKeeper.DBSecure.Models;
using System;
using System.Threading.Tasks;
using System.Timers;

namespace GateKeeper.Core
{
    public class FailedLoginManager
    {
        #region Attributes

        private readonly IAppContext _context;

        /// <summary>
        /// One-shot timer that ends the lock; it is null whenever no countdown is running.
        /// </summary>
        private Timer failedLoginAttemptsDiscardTimer;

        #endregion

        #region Encapsulation

        /// <summary>
        /// Settings object shared through the context; this class changes its lock fields in place
        /// and writes it back to the database.
        /// </summary>
        GKSettings CurrentSettings
        {
            get { return _context.CurrentSettings; }
        }

        DBAccessSecure DBAccessSecure
        {
            get { return _context.DBAccessSecure; }
        }

        DepositEventManager DepositEventManager
        {
            get { return _context.DepositEventManager; }
        }

        ServerSync Server
        {
            get { return _context.Server; }
        }


        #endregion

        #region Constructor

        public FailedLoginManager(IAppContext context)
        {
            _context = context;
        }

        #endregion

        #region Process Functions

        /// <summary>
        /// Example of the resume path: for a 300-second lock that began 120 seconds before this
        /// call, about 180 seconds remain, and the timer is started for that long.
        /// </summary>
        internal void Initiate()
        {
            try
            {
                //If we have to reset on reboot
                //Or if something is wrong with our threshold
                //Or Access Lock End Time has already passed
                if (CurrentSettings.AccessLockClearOnReboot ||
                    CurrentSettings.AccessLockThreshold == 0 ||
                    CurrentSettings.AccessLockEndTime < DateTime.Now)
                {
                    ClearFailedLoginAttempts();
                }
                else //Else there is a possibility that we resume the state after countdown is over
                {
                    //Check how long we have to resume the state
                    //If it is less than 0, then reset it
                    int TimeLeftSeconds = (int)(CurrentSettings.AccessLockEndTime - DateTime.Now).TotalSeconds;
                    // The cast truncates, so less than one remaining second becomes 0 and clears
                    // the lock instead of starting a zero-length timer.
                    if (TimeLeftSeconds <= 0)
                    {
                        ClearFailedLoginAttempts();
                    }
                    else //Resume the state
                    {
                        StartFailedLoginAttemptsDiscardTimer(TimeLeftSeconds);
                    }

                    //Resume the access state only if the end time is greater than now
                    //If it is less, clear it.
                }
            }
            catch (Exception e)
            {
                //If something wrong, then just clear everything
                ClearFailedLoginAttempts();

                LogHelper.Error(e.Message ?? "");
            }
        }

        /// <summary>
        /// Each database call is blocked on through AsyncHelper.RunSync, so the count read next
        /// already includes the record just added.
        /// </summary>
        internal void IncrementFailedLoginAttempts()
        {
            try
            {
                //Do nothing in here if Threshold is disabled
                if (CurrentSettings.AccessLockThreshold == 0 ||
                    CurrentSettings.AccessLockDuration == 0)
                {
                    return;
                }

                //Add the Failed Login Record
                GKFailedLoginAttempt failedLoginAttempt = new GKFailedLoginAttempt()
                {
                    ID = Guid.NewGuid(),
                    Time = DateTime.Now,
                };

                AsyncHelper.RunSync(() => { return DBAccessSecure.AddAsync<GKFailedLoginAttempt>(failedLoginAttempt); });

                //Get the total count first
                int successiveFailAttempts = AsyncHelper.RunSync(() => { return DBAccessSecure.CountAsync<GKFailedLoginAttempt>(); });
                // The table holds only failures since the last clear, because clearing deletes
                // every record. Example: a threshold of 5 with 3 stored records gives 2 counts
                // left; past the threshold the value goes negative.
                CurrentSettings.AccessLockCountsLeft = CurrentSettings.AccessLockThreshold - successiveFailAttempts;

                AsyncHelper.RunSync(() => { return DBAccessSecure.UpdateAsync(CurrentSettings); });

                // Once the lock is set, further failures are still recorded and counted, but they
                // neither restart the lock nor extend its end time.
                if (!CurrentSettings.AccessLockState)
                {

                    //If total count is greater than Threshold, set failed login state
                    if (successiveFailAttempts >= CurrentSettings.AccessLockThreshold)
                    {
                        // The returned Task is not awaited, so the timer starts without waiting
                        // for the settings update, the server post or the audit event.
                        SetFailedLoginAttemptState(CurrentSettings.AccessLockDuration);
                        StartFailedLoginAttemptsDiscardTimer(CurrentSettings.AccessLockDuration);
                    }
                }

                LogHelper.Info(string.Format("Added failed login attempt::{0}::{1}", successiveFailAttempts, DateTime.Now));
            }
            catch (Exception e)
            {
                LogHelper.Error(e.Message);
            }
        }

        /// <summary>
        /// ClearFailedLoginAttemptState is not awaited, but it sets AccessLockState to false before
        /// its first await, so the log line below already reports the cleared state.
        /// </summary>
        internal void ClearFailedLoginAttempts()
        {
            ClearFailedLoginAttemptState();
            StopFailedLoginAttemptsDiscardTimer();

            LogHelper.Info(string.Format("Cleared failed login attempts::AccessLock::{0}", CurrentSettings.AccessLockState));            
        }

        #endregion

        #region Timer

        /// <summary>
        /// Any previous timer is stopped first, so only one countdown exists at a time. The
        /// duration is given in seconds and converted to milliseconds, and AutoReset false makes
        /// the timer fire only once.
        /// </summary>
        private void StartFailedLoginAttemptsDiscardTimer(int duration)
        {
            StopFailedLoginAttemptsDiscardTimer();

            failedLoginAttemptsDiscardTimer = new Timer(duration * 1000);
            failedLoginAttemptsDiscardTimer.AutoReset = false;
            failedLoginAttemptsDiscardTimer.Elapsed += new ElapsedEventHandler(FailedLoginAttemptsDiscardTimer_Elapsed);
            failedLoginAttemptsDiscardTimer.Start();

            LogHelper.Info(string.Format("Started FailedLoginAttemptsDiscardTimer for {0} seconds::AccessLock::{1}", CurrentSettings.AccessLockDuration, CurrentSettings.AccessLockState));            
        }
        /// <summary>
        /// Runs on a thread pool thread rather than the caller's thread, and clears the lock,
        /// including this timer.
        /// </summary>
        private void FailedLoginAttemptsDiscardTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            ClearFailedLoginAttempts();            
        }
        /// <summary>
        /// Unsubscribing, disposing and nulling the field make repeated calls harmless.
        /// </summary>
        private void StopFailedLoginAttemptsDiscardTimer()
        {
            if (failedLoginAttemptsDiscardTimer != null)
            {
                failedLoginAttemptsDiscardTimer.Stop();
                failedLoginAttemptsDiscardTimer.Elapsed -= new ElapsedEventHandler(FailedLoginAttemptsDiscardTimer_Elapsed);
                failedLoginAttemptsDiscardTimer.Dispose();
                failedLoginAttemptsDiscardTimer = null;

                LogHelper.Info("Stopped FailedLoginAttemptsDiscardTimer");
            }
        }

        #endregion

        #region Access Methods

        /// <summary>
        /// Captures the previous state so that SystemLocked is deposited only on a change from
        /// unlocked to locked. Unlike the clear path, this method uses Server without a null check.
        /// </summary>
        private async Task SetFailedLoginAttemptState(int duration)
        {
            bool currentState = CurrentSettings.AccessLockState;
            CurrentSettings.AccessLockState = true;
            CurrentSettings.AccessLockStartTime = DateTime.Now;
            CurrentSettings.AccessLockEndTime = DateTime.Now.AddSeconds(duration);
            await DBAccessSecure.UpdateAsync(CurrentSettings);

            await Server.PostComputerAccessLockState();

            //Add to Audit Trail
            if (DepositEventManager != null && currentState != CurrentSettings.AccessLockState)
                DepositEventManager.DepositEvent(EventType.SystemLocked);
        }

        /// <summary>
        /// Resets the lock fields to their idle values (MinValue times and a CountsLeft of -1) and
        /// deletes every attempt record, which resets the count that IncrementFailedLoginAttempts
        /// compares with the threshold. SystemUnlocked is deposited only if a lock was active, and
        /// errors are logged rather than rethrown.
        /// </summary>
        private async Task ClearFailedLoginAttemptState()
        {
            try
            {
                bool currentState = CurrentSettings.AccessLockState;
                CurrentSettings.AccessLockState = false;
                CurrentSettings.AccessLockStartTime = DateTime.MinValue;
                CurrentSettings.AccessLockEndTime = DateTime.MinValue;
                CurrentSettings.AccessLockCountsLeft = -1;
                await DBAccessSecure.UpdateAsync(CurrentSettings);

                await DBAccessSecure.DeleteAllAsync<GKFailedLoginAttempt>();

                // A null Server skips the post, but the local reset still stands.
                if (Server != null)
                {
                    await Server.PostComputerAccessLockState();
                }
                //Add to Audit Trail
                if (DepositEventManager != null && currentState != CurrentSettings.AccessLockState)
                    DepositEventManager.DepositEvent(EventType.SystemUnlocked);
            }
            catch (Exception e)
            {
                LogHelper.Error(e, "ClearFailedLoginAttemptState Error");
            }
        }

        #endregion
    }
}
