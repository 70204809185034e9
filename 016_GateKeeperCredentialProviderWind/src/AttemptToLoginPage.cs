/*
 * Shows a tile that greets the chosen user and calls TryLogin by itself after a fixed delay. The
 * one-shot timer starts in the constructor, so the delay counts from when the page is built, not
 * from when it is selected. When the timer fires, OnTimerElapsed disposes it and calls TryLogin.
 * OnLogin then supplies the credential: the chosen GateKeeper credential if there is one,
 * otherwise the Windows login credential.
 */
using CredProvider.NET.Interop2;
using GateKeeper.CredentialProviderCommon.Windows.Enums;
using GateKeeper.CredentialProviderCommon.Windows.Helpers;
using GateKeeper.CredentialProviderCommon.Windows.Models;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Timers;

namespace GateKeeper.CredentialProvider.Windows
{
    [ClassInterface(ClassInterfaceType.None)]
    public sealed class AttemptToLoginPage : CredentialPage
    {
        SmallTextControl messageControl;
        private Timer _timer;
        private int _timeoutDelay;

        public AttemptToLoginPage(IGKCPContext context, int timeoutDelay) : base(context)
        {
            _timeoutDelay = timeoutDelay;
            StartTimer();
        }

        private void StartTimer()
        {
            CPLogHelper.Info($"Starting timer with timeout delay of {_timeoutDelay} ms.");

            _timer = new Timer(_timeoutDelay);

            // With AutoReset false, Elapsed fires only once. ChangeADPasswordPage passes 3000, so
            // TryLogin runs about three seconds after that page is created.
            _timer.AutoReset = false;

            _timer.Elapsed += OnTimerElapsed;

            _timer.Start();
        }

        /// <summary>
        /// System.Timers.Timer raises Elapsed on a thread-pool thread, so TryLogin runs there and
        /// not on the thread that built the page.
        /// </summary>
        private void OnTimerElapsed(object sender, ElapsedEventArgs e)
        {
            CPLogHelper.Info("");

            _timer.Stop();            // Stop the timer
            _timer.Dispose();         // Release resources
            _timer = null;

            TryLogin();
        }

        public override IEnumerable<CredentialControl> GetControls()
        {
            messageControl = new SmallTextControl(this, "");

            return new List<CredentialControl> { IconControl, TitleControl, messageControl, new SmallTextControl(this, "Attempting to login..."), HomeControl };
        }

        public override void OnSelected()
        {
            // Relies on GetControls having already created messageControl. If neither credential
            // is set, the greeting stays empty.
            if (Context.ChosenCredential != null)
                messageControl.Text = "Hello " + Context.ChosenCredential.DisplayName;
            else if (Context.WindowsLoginCredential != null)
                messageControl.Text = "Hello " + Context.WindowsLoginCredential.UserName;

            base.OnSelected();
        }

        public override LoginPages GetPageInfo()
        {
            return LoginPages.AttemptToLogin;
        }

        public override LoginStructure OnLogin()
        {
            CPLogHelper.Info("");

            // If both are null, the returned structure carries a null credential.
            var networkCredential = Context.ChosenCredential?.Credential ?? Context.WindowsLoginCredential;

            return new LoginStructure
            {
                Credential = networkCredential
            };
        }
    }
}
