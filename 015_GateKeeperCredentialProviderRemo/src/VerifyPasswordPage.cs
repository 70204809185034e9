using System;
using System.Collections.Generic;
using System.Net;
using System.Runtime.InteropServices;
using Serilog;

using GateKeeper.CredentialProviderCommon.Windows.Enums;
using GateKeeper.CredentialProviderCommon.Windows.CPHelpers;
namespace GateKeeper.CredentialProvider.Remote
{
    [ClassInterface(ClassInterfaceType.None)]
    public sealed class VerifyPasswordPage : CredentialPage
    {
        PasswordTextControl passwordControl;

        public VerifyPasswordPage(GKCP provider) : base(provider)
        {
        }

        public override IEnumerable<CredentialControl> GetControls()
        {
            // Kept in a field because OnLogin reads it, and GetControls runs during the base
            // constructor.
            passwordControl = new PasswordTextControl(this, "", "WINDOWS PASSWORD", true);
            var homeButton = new CommandLinkControl(this, "Home");
            homeButton.Clicked += (object sender, EventArgs e) =>
            {
                GoToHomePage();
            };
            var allPortions = Provider.ChosenCredential.Credential.Domain + "\\" + Provider.ChosenCredential.Credential.UserName;
            // Field IDs follow list order: the password box is 4, and the submit button at 6 is
            // placed next to it.
            return new List<CredentialControl>
            {
                IconControl,
                TitleControl,
                new SmallTextControl(this, "ENTER YOUR PASSWORD"),
                new SmallTextControl(this, allPortions),
                passwordControl,
                homeButton,
                new SubmitButtonControl(this, passwordControl)
            };
        }

        public override LoginPages GetPageInfo()
        {
            return LoginPages.VERIFY_PASSWORD_PAGE;
        }

        public override LoginStructure OnLogin()
        {
            Log.Information(LogMethodCall.MethodCall(""));
            // An empty password returns only an error StatusInfo, so GetSerialization ends without
            // a credential.
            if (string.IsNullOrEmpty(passwordControl.Text))
            {
                return new LoginStructure { StatusInfo = new StatusInfo { Icon = CredProvider.NET.Interop2._CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR, Text = "Password is Required" } };
            }
            else
            {
                var credential = new NetworkCredential(Provider.ChosenCredential.Credential.UserName, passwordControl.Text, Provider.ChosenCredential.Credential.Domain);
                return new LoginStructure { Credential = credential };
            }
        }
    }
}
