/*
 * Shows a locked-out screen with a live countdown and returns to the normal sign-in flow once the
 * lock ends. Selecting the page starts a background loop that calls Refresh once a second while
 * the provider still reports the lock. The Refresh link runs the same method on demand. When the
 * lock is over or its end time has passed, Refresh cancels the loop, clears failed login attempts,
 * picks the default page for the usage scenario and navigates home. GetControls must run before
 * selection, because Refresh and OnAdvise write to the text controls it creates.
 */
using CredProvider.NET;
using CredProvider.NET.Interop2;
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
        public AccessLockedPage(GKCP provider) : base(provider)
        {
        }

        public override IEnumerable<CredentialControl> GetControls()
        {
            CommandLinkControl refreshLink = new CommandLinkControl(this, "Refresh");
            var HomeLink = new CommandLinkControl(this, "Home");
            refreshLink.Clicked += (e, m) => ManualRefresh();
            HomeLink.Clicked += (e, m) => GoToHomePage();

            statusTextControl = new SmallTextControl(this, Provider.StatusText);
            timerTextControl = new SmallTextControl(this, "");

            return new List<CredentialControl>
            {
                IconControl,
                TitleControl,
                new SmallTextControl(this,"COMPUTER ACCESS IS LOCKED"),
                timerTextControl,
                statusTextControl,
                refreshLink
            };
        }

        public override void OnAdvise()
        {
            // Re-reads the provider's status text on each advise, so the line shows the current
            // status rather than the value captured in GetControls.
            statusTextControl.Text = Provider.StatusText;
        }

        public override LoginPages GetPageInfo()
        {
            return LoginPages.COMPUTER_ACCESS_LOCKED_PAGE;
        }

        public override LoginStructure OnLogin()
        {
            // Returns null because this page never submits a credential.
            return null;
        }

        public override void OnSelected()
        {
            BackgroundServiceStatusTask();
            base.OnSelected();
        }

        /// <summary>
        /// Created by the background loop and cancelled by Refresh when the lock ends, which stops
        /// further polling.
        /// </summary>
        CancellationTokenSource _cts;

        private void BackgroundServiceStatusTask()
        {
            _cts = new CancellationTokenSource();

            Task.Run(() =>
            {
                do
                {
                    // Refresh runs before the first sleep, so the countdown appears at once. The
                    // lock state is checked again only after each one-second wait.
                    Refresh();
                    Thread.Sleep(1000);
                } while (Provider.ClientStatus.AccessLockState && !_cts.IsCancellationRequested);


                _cts.Cancel();
            });
        }

        private void ManualRefresh()
        {
            Refresh();
        }

        private SmallTextControl statusTextControl;
        private SmallTextControl timerTextControl;

        private void Refresh()
        {
            // Example: an end time 90 seconds ahead shows "Time Left: 00:01:30". An end time
            // already past is clamped to zero, so the text reads 00:00:00 instead of a negative
            // span.
            TimeSpan timeLeft = Provider.ClientStatus.AccessLockEndTime - DateTime.Now;
            if(timeLeft <= TimeSpan.Zero)
            {
                timeLeft = TimeSpan.Zero;
            }

            timerTextControl.Text = $"Time Left: {timeLeft:hh\\:mm\\:ss}";
            // Returns early only while the lock is still reported and time remains. Either
            // condition failing falls through to the unlock steps.
            if (Provider.ClientStatus.AccessLockState && timeLeft > TimeSpan.Zero)
            {
                return;
            }

            _cts.Cancel();
            // Blocks on the result so the attempts are cleared before the default page is chosen
            // and the page navigates away.
            _ = ClearFailedLoginAttempts().Result;

            if (Usage == _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CREDUI)
            {
                SetDefaultPageCredUI();
            }
            else
            {
                _ = DisconnectUser().Result;
                SetDefaultPageLoginScreen();
            }
            GoToHomePage();
        }
    }
}
