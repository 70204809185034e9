/*
 * Waiting page that greets the chosen user and, three seconds after the page is constructed, calls
 * the base TryLogin. When the login is carried out, OnLogin hands over the credential stored on
 * the provider. The timer starts in the constructor, not on selection, and fires only once.
 */
using CredProvider.NET;
using CredProvider.NET.Interop2;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace GateKeeper.CredentialProvider.Windows
{
    [ClassInterface(ClassInterfaceType.None)]
    public sealed class AttemptToLoginPage : CredentialPage
    {
        public AttemptToLoginPage(GKCP provider) : base(provider)
        {
            StartTimer();
        }

        private void StartTimer()
        {
            Serilog.Log.Information(LogMethodCall.MethodCall(""));
            // One-shot 3000 ms timer. With AutoReset false, Elapsed is raised a single time.
            _timer = new System.Timers.Timer(3000);
            _timer.AutoReset = false;
            _timer.Elapsed += OnTimerElapsed;
            _timer.Start();
        }

        private void OnTimerElapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            Serilog.Log.Information(LogMethodCall.MethodCall(""));
            // The timer is stopped, disposed and cleared before TryLogin runs, so each constructed
            // page attempts the login once.
            _timer.Stop();
            _timer.Dispose();
            _timer = null;

            TryLogin();
        }

        SmallTextControl messageControl;

        public override IEnumerable<CredentialControl> GetControls()
        {
            CommandLinkControl HomeLink = new CommandLinkControl(this, "Home");
            HomeLink.Clicked += (e, m) => GoToHomePage();

            messageControl = new SmallTextControl(this, "");

            return new List<CredentialControl>
            {
                IconControl, 
                TitleControl, 
                messageControl,
                new SmallTextControl(this, "Attempting to login..."),
                HomeLink
            };
        }

        public override void OnSelected()
        {
            // Greets the user only when a credential has already been chosen. messageControl must
            // have been created by GetControls before this runs.
            if (Provider.ChosenCredential != null)
            { 
                messageControl.Text = "Hello " + Provider.ChosenCredential.DisplayName;
            }
            base.OnSelected();
        }

        System.Timers.Timer _timer;

        public override LoginPages GetPageInfo()
        {
            return LoginPages.ATTEMPTING_TO_LOGIN_PAGE;
        }

        public override LoginStructure OnLogin()
        {
            Serilog.Log.Information(LogMethodCall.MethodCall(""));

            // Passes the provider's chosen credential through unchanged. This assumes
            // ChosenCredential was set before the login is requested.
            return new LoginStructure
            {
                Credential = Provider.ChosenCredential.Credential
            };
        }
    }
}
