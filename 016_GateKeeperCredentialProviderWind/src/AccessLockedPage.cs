/*
 * Shows a tile while the client's access lock is active, with a countdown to the lock end time and
 * a Refresh link. Selecting the page starts a background loop that calls Refresh about once a
 * second, and a click on Refresh calls it directly. The loop and Refresh share _cts. Once the lock
 * state clears or the countdown reaches zero, Refresh cancels it, which ends the loop, then clears
 * failed login attempts and calls HandleRefresh. GetControls must run before OnAdvise or Refresh,
 * because both write to controls it creates.
 */
using CredProvider.NET.Interop2;
using GateKeeper.Common;
using GateKeeper.CredentialProviderCommon.Windows.Enums;
using GateKeeper.CredentialProviderCommon.Windows.Helpers;
using GateKeeper.CredentialProviderCommon.Windows.Models;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace GateKeeper.CredentialProvider.Windows
{
    [ClassInterface(ClassInterfaceType.None)]
    public sealed class AccessLockedPage : CredentialPage
    {
        private SmallTextControl statusTextControl;
        private SmallTextControl timerTextControl;
        /// <summary>
        /// Created in BackgroundServiceStatusTask and cancelled by Refresh or by the loop itself.
        /// The loop checks it after each pass.
        /// </summary>
        private CancellationTokenSource _cts;

        public AccessLockedPage(IGKCPContext context) : base(context) { }

        public override IEnumerable<CredentialControl> GetControls()
        {
            var refreshLink = new CommandLinkControl(this, "Refresh");
            var homeLink = new CommandLinkControl(this, "Home");

            refreshLink.Clicked += (c, e) => { ManualRefresh(); };

            statusTextControl = new SmallTextControl(this, StatusText);
            timerTextControl = new SmallTextControl(this, "");

            return new List<CredentialControl>
            {
                IconControl,
                TitleControl,
                new SmallTextControl(this, "COMPUTER ACCESS IS LOCKED"),
                timerTextControl,
                statusTextControl,
                refreshLink
            };
        }

        public override void OnAdvise()
        {
            statusTextControl.Text = StatusText;
        }

        public override LoginPages GetPageInfo()
        {
            return LoginPages.LockedPage;
        }

        public override LoginStructure OnLogin()
        {
            return null;
        }

        public override void OnSelected()
        {
            BackgroundServiceStatusTask();
            base.OnSelected();
        }


        /* Every Second we need to check the status of access locked */
        private void BackgroundServiceStatusTask()
        {
            _cts = new CancellationTokenSource();
            // The do-while runs Refresh at least once. After that it runs about once a second
            // while the lock state is set and the token is not cancelled.
            Task.Run(() =>
            {
                do
                {
                    Refresh();

                    Thread.Sleep(1000);
                }
                while (ClientStatus.AccessLockState && !_cts.IsCancellationRequested);

                // This also marks the source cancelled when the loop ended because the lock state
                // went false.
                _cts.Cancel();
            });
        }

        private void ManualRefresh()
        {
            Refresh();
        }

        private void Refresh()
        {
            // A past end time is clamped to zero. For example, an end time 90 seconds ahead shows
            // "Time Left: 00:01:30".
            TimeSpan timeLeft = ClientStatus.AccessLockEndTime - DateTime.Now;
            if (timeLeft <= TimeSpan.Zero)
                timeLeft = TimeSpan.Zero;

            timerTextControl.Text = $"Time Left: {timeLeft:hh\\:mm\\:ss}";

            // Either condition ends the lock view. The loop is stopped, failed login attempts are
            // cleared synchronously, and then HandleRefresh runs with an empty string.
            if (!ClientStatus.AccessLockState || timeLeft <= TimeSpan.Zero)
            {
                _cts.Cancel();
                AsyncHelper.RunSync(() => ClearFailedLoginAttempts());
                HandleRefresh(string.Empty);
            }
        }
    }
}
