/*
 * Shows a waiting tile for a login that was prepared elsewhere, and returns that prepared
 * LoginStructure when the framework asks for credentials. The constructor stores the structure
 * and, when it carries a credential, calls the base TryLogin straight away. OnLogin later returns
 * that same stored object. GetControls creates the message field that OnSelected fills with a
 * greeting, so GetControls must run before OnSelected.
 */
using CredProvider.NET.Interop2;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security;

using GateKeeper.CredentialProviderCommon.Windows.Enums;
using GateKeeper.CredentialProviderCommon.Windows.CPHelpers;
namespace GateKeeper.CredentialProvider.Remote
{
    [ClassInterface(ClassInterfaceType.None)]
    public sealed class AttemptToLoginPage : CredentialPage
    {
        public AttemptToLoginPage(GKCP provider, LoginStructure loginStructure) : base(provider)
        {
            Serilog.Log.Information("AttemptToLogin Constructor");
            // Assigned before the check because OnLogin returns this field. A null structure, or
            // one without a credential, leaves the page waiting and starts no login.
            this._backgroundLogin = loginStructure;
            if (_backgroundLogin != null && _backgroundLogin.Credential != null)
            {
                TryLogin();
            }
        }
        SmallTextControl messageControl;
        private LoginStructure _backgroundLogin;

        public override IEnumerable<CredentialControl> GetControls()
        {
            var home = new CommandLinkControl(this, "Home");
            home.Clicked += (e, m) =>
            {
                GoToHomePage();
            };

            messageControl = new SmallTextControl(this, "");

            return new List<CredentialControl>
            {
                IconControl,
                TitleControl,
                messageControl,
                new SmallTextControl(this, "Attempting to login..."),
                home
            };
        }

        public override void OnSelected()
        {
            if (Provider.ChosenCredential != null)
            {
                // With no chosen credential, the message field keeps the empty text it was created
                // with.
                messageControl.Text = "Hello " + Provider.ChosenCredential.DisplayName;
            }
            
            base.OnSelected();
        }

        public override LoginPages GetPageInfo()
        {
            return LoginPages.ATTEMPTING_TO_LOGIN_PAGE;
        }

        public override LoginStructure OnLogin()
        {
            Serilog.Log.Information(LogMethodCall.MethodCall(""));
            return _backgroundLogin;
        }
    }
}
