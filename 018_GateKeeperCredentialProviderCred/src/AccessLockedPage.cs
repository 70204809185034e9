/*
 * Shows the lock-out page reached when the lookup reports too many failed login attempts, with a
 * countdown to when access is unlocked. When the page is selected, a background loop calls Refresh
 * about once a second until ClientStatus.AccessLockState turns false or the loop is cancelled.
 * Refresh and the loop share the _cts cancellation source. Refresh writes to the text controls
 * built in GetControls, so GetControls must run before the page is selected.
 */
using GateKeeper.Common;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace GateKeeper.CredentialProviderCredUI.Windows
{
    [ClassInterface(ClassInterfaceType.None)]
    public sealed class AccessLockedPage : CredentialPage
    {
        /// <summary>
        /// Assigned in GetControls; OnAdvise rewrites its text.
        /// </summary>
        private SmallTextControl statusTextControl;
        /// <summary>
        /// Starts empty; the first Refresh fills in the countdown.
        /// </summary>
        private SmallTextControl timerTextControl;
        /// <summary>
        /// Replaced on every selection; the background loop checks it on each pass, and Refresh
        /// cancels it once the lock ends.
        /// </summary>
        private System.Threading.CancellationTokenSource _cts;

        public AccessLockedPage(IGKCPContext context) : base(context) { }

        public override IEnumerable<CredentialControl> GetControls()
        {
            var refreshCommandLinkControl = new CommandLinkControl(this, $"Refresh") { };
            var wakeupCommandLinkControl = new CommandLinkControl(this, $"Home") { };
            // The refresh link updates the countdown at once instead of waiting for the next
            // one-second pass.
            refreshCommandLinkControl.Clicked += (e, m) =>
            {
                ManualRefresh();
            };

            statusTextControl = new SmallTextControl(this, StatusText);
            timerTextControl = new SmallTextControl(this, "");

            return new List<CredentialControl>()
            {
                IconControl,
                TitleControl,
                new SmallTextControl(this, "COMPUTER ACCESS IS LOCKED"),
                timerTextControl,
                statusTextControl,
                refreshCommandLinkControl
            };
        }

        public override void OnAdvise()
        {
            // Reads StatusText again on each advise, so a value that changed after GetControls is
            // shown.
            statusTextControl.Text = StatusText;
        }

        public override CredentialProviderCommon.Windows.Enums.LoginPages GetPageInfo() =>
            CredentialProviderCommon.Windows.Enums.LoginPages.LoginDisabled;

        /// <summary>
        /// Gives back no login structure, because a locked page has nothing to submit.
        /// </summary>
        public override LoginStructure OnLogin()
        {
            return null;
        }

        public override void OnSelected()
        {
            // The loop is started before the base selection handling runs.
            BackgroundServiceStatusTask();
            base.OnSelected();
        }

        private void BackgroundServiceStatusTask()
        {
            _cts = new System.Threading.CancellationTokenSource();
            // Runs on the thread pool, so the one-second sleeps do not block the caller of
            // OnSelected.
            Task.Run(() =>
            {
                // This is a do-while, so Refresh runs at least once even when the lock has already
                // been lifted.
                do
                {
                    Refresh();
                    System.Threading.Thread.Sleep(1000);
                } while (ClientStatus.AccessLockState && !_cts.IsCancellationRequested);

                _cts.Cancel();
            });
        }

        private void ManualRefresh()
        {
            Refresh();
        }

        private void Refresh()
        {
            // Example: AccessLockEndTime 10:05:30 and now 10:04:00 gives 00:01:30. A past end time
            // gives a negative span, which is clamped below.
            var timeLeft = ClientStatus.AccessLockEndTime - DateTime.Now;

            if (timeLeft <= TimeSpan.Zero)
                timeLeft = TimeSpan.Zero;

            timerTextControl.Text = $"Time Left: {timeLeft:hh\\:mm\\:ss}";

            // Ends the lock either when the lock state was cleared elsewhere or when the countdown
            // has reached zero.
            if (!ClientStatus.AccessLockState || timeLeft <= TimeSpan.Zero)
            {
                _cts.Cancel();
                // RunSync blocks until the failed-attempt count is cleared, so this finishes
                // before HandleRefresh is called.
                AsyncHelper.RunSync(() => ClearFailedLoginAttempts());
                HandleRefresh("");
            }
        }
    }
}
