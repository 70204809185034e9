/*
 * Shows a greeting and an "Attempting to login..." message, then starts the login by itself after
 * a fixed delay. The constructor starts a one-shot 3-second timer. When it elapses, the timer is
 * disposed and TryLogin is called, which leads to OnLogin. OnLogin supplies the chosen
 * credential's NetworkCredential, or the Windows login credential if there is no chosen one.
 * OnSelected uses the same order of preference to pick the name in the greeting.
 */
using GateKeeper.CredentialProviderCommon.Windows.Helpers;
using System.Collections.Generic;
using System.Net;
using System.Runtime.InteropServices;
using System.Timers;

namespace GateKeeper.CredentialProviderCredUI.Windows
{
    //we need to allow the causes... to refresh before we do a complete login.
    //otherwise we will incur a GPO, complete login, reversal GPO and results in several second delay
    //between clicking a credential and getting into  windows
    [ClassInterface(ClassInterfaceType.None)]
    public sealed class AttemptToLoginPage : CredentialPage
    {
        /// <summary>
        /// Created in GetControls and filled with the greeting in OnSelected.
        /// </summary>
        private SmallTextControl messageControl;
        /// <summary>
        /// Kept so the elapsed handler can stop and dispose it; it is null after it fires.
        /// </summary>
        private System.Timers.Timer _timer;

        public AttemptToLoginPage(IGKCPContext context) : base(context)
        {
            // The delay counts from when the page is built, not from when it is selected.
            StartTimer();
        }

        private void StartTimer()
        {
            CPLogHelper.Info();
            // 3000 ms with AutoReset false, so Elapsed fires only once.
            _timer = new System.Timers.Timer(3000);
            _timer.AutoReset = false;
            _timer.Elapsed += OnTimerElapsed;
            _timer.Start();
        }

        /// <summary>
        /// A System.Timers.Timer with no SynchronizingObject raises Elapsed on a thread-pool
        /// thread.
        /// </summary>
        private void OnTimerElapsed(object sender, ElapsedEventArgs e)
        {
            CPLogHelper.Info();
            // The timer is stopped, disposed and released before TryLogin, so nothing is left
            // running if the login changes the page.
            _timer.Stop();
            _timer.Dispose();
            _timer = null;
            TryLogin();
        }

        public override IEnumerable<CredentialControl> GetControls()
        {
            messageControl = new SmallTextControl(this, "");
            return new List<CredentialControl>()
            {
                IconControl,
                TitleControl,
                messageControl,
                new SmallTextControl(this, "Attempting to login..."),
                HomeControl
            };
        }

        public override void OnSelected()
        {
            // The chosen credential comes before the Windows login credential. If both are null,
            // the message stays empty.
            if (Context.ChosenCredential != null)
            {
                messageControl.Text = "Hello " + Context.ChosenCredential.DisplayName;
            }
            else if (Context.WindowsLoginCredential != null)
            {
                messageControl.Text = "Hello " + Context.WindowsLoginCredential.UserName;
            }
            base.OnSelected();
        }

        public override CredentialProviderCommon.Windows.Enums.LoginPages GetPageInfo() =>
            CredentialProviderCommon.Windows.Enums.LoginPages.AttemptToLoginPage;

        public override LoginStructure OnLogin()
        {
            CPLogHelper.Info();
            // Falls back to WindowsLoginCredential when ChosenCredential or its Credential is
            // null; the result is null if both are missing.
            NetworkCredential credentials = Context.ChosenCredential?.Credential ?? Context.WindowsLoginCredential;
            return new LoginStructure()
            {
                Credential = credentials
            };
        }
    }
}
