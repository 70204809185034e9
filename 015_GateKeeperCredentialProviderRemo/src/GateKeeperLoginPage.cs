using CredProvider.NET.Interop2;
using GateKeeper.Common;
using GateKeeper.CredentialProviderCommon.Windows.Enums;
using GateKeeper.DataService.Windows;
using Serilog;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace GateKeeper.CredentialProvider.Remote
{
    /// <summary>
    /// The Bluetooth PIN page that the options and smart-card pages open, missing from this fork;
    /// the older logon provider's page (016's GateKeeperLoginPage.2.cs) is its pattern. The PIN
    /// finds the connected user's credentials.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    public sealed class GateKeeperLoginPage : CredentialPage
    {
        private PasswordTextControl pinControl;
        private SmallTextControl messageControl;

        public GateKeeperLoginPage(GKCP provider) : base(provider)
        {
        }

        public override IEnumerable<CredentialControl> GetControls()
        {
            pinControl = new PasswordTextControl(this, "", "GATEKEEPER PIN", true);
            messageControl = new SmallTextControl(this, "Enter your GateKeeper PIN to login.");
            var options = new CommandLinkControl(this, "Sign-in options");
            options.Clicked += (e, m) => ChangePage(new LoginOptionsPage(Provider));
            return new List<CredentialControl>
            {
                IconControl,
                TitleControl,
                new SmallTextControl(this, "GATEKEEPER LOGIN"),
                messageControl,
                pinControl,
                new SubmitButtonControl(this, pinControl),
                options
            };
        }

        public override LoginPages GetPageInfo() => LoginPages.GATEKEEPER_LOGIN_PAGE;

        public override void OnSelected()
        {
            // Shows the connected user's name, or a notice when no user is connected.
            messageControl.Text = Provider.ClientStatus.UserConnected ? Provider.ClientStatus.UserName : "GateKeeper user not connected";
            base.OnSelected();
        }

        public override LoginStructure OnLogin()
        {
            Log.Information(LogMethodCall.MethodCall());
            var dto = new CPBluetoothLoginDto { Background = false, CredUI = true, Pin = pinControl.Text };
            // Result blocks this thread until the service answers.
            var found = APICalls.CPFindCredentialsBluetooth(dto, Provider.SessionId).Result;
            // The PIN is cleared before any result is checked, so no outcome leaves it in the
            // field.
            pinControl.Text = string.Empty;
            // A failed call or empty data is shown as the service not running.
            if (!found.Succeeded || found.Data == null)
                return new LoginStructure { StatusInfo = new StatusInfo { Icon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR, Text = "GateKeeper Service is not running" } };
            if (found.Data.ResponseCode != LoginResponseCode.Success)
                return new LoginStructure { StatusInfo = new StatusInfo { Icon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR, Text = found.Data.Message } };
            // Zero credentials also go to the choice page; only exactly one is taken directly.
            if (found.Data.Credentials.Count != 1)
                return new LoginStructure { NextPage = new MultipleCredentialsPage(Provider, found.Data.Credentials) };
            Provider.ChosenCredential = found.Data.Credentials.First();
            // If the credential needs a password it is checked on the next page; otherwise it goes
            // straight to Windows.
            return Provider.ChosenCredential.RequirePassword
                ? new LoginStructure { NextPage = new VerifyPasswordPage(Provider) }
                : new LoginStructure { Credential = Provider.ChosenCredential.Credential };
        }
    }
}
