/*
 * Asks for a smart card PIN and, when the connected user's device is a smart card, sends it to the
 * service to look up login credentials. OnSelected and OnLogin both check ClientStatus from the
 * base page: the user must be connected and the device type must be SmartCard. OnLogin calls the
 * service synchronously and clears the PIN field after the call. A returned response is turned
 * into a LoginStructure through LoginStructureHelper.
 */
namespace GateKeeper.CredentialProviderCredUI.Windows
{
    using GateKeeper.CredentialProviderCommon.Windows.Enums;
    using GateKeeper.CredentialProviderCommon.Windows.Helpers;
    using GateKeeper.CredentialProviderCommon.Windows.Models;
    using GateKeeper.Common;
    using GateKeeper.DataService.Windows;
    using System.Collections.Generic;
    using global::CredProvider.NET.Interop2;

    [System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.None)]
    public sealed class SmartCardPINPage : CredentialPage
    {
        private SmallTextControl loginMethodControl;
        private PasswordTextControl pinControl;
        private SmallTextControl messageControl;
        private SmallTextControl statusTextControl;
        private SmallTextControl lockoutTextControl;
        /// <summary>
        /// Optional text from the constructor that replaces the default prompt on select, unless a
        /// status check below overwrites it.
        /// </summary>
        private string message;
        public SmartCardPINPage(IGKCPContext context, string m = null) : base(context)
        {
            message = m;
        }

        public override IEnumerable<CredentialControl> GetControls()
        {
            loginMethodControl = new SmallTextControl(this, "SMARTCARD LOGIN");
            pinControl = new PasswordTextControl(this, "", "SMARTCARD PIN", true);
            messageControl = new SmallTextControl(this, "Enter your Smartcard PIN");
            // LockoutText and StatusText come from the base page; they are read here and read
            // again in OnAdvise.
            lockoutTextControl = new SmallTextControl(this, LockoutText);
            statusTextControl = new SmallTextControl(this, StatusText);

            return new List<CredentialControl>
            {
                IconControl,
                TitleControl,
                loginMethodControl,
                messageControl,
                pinControl,
                statusTextControl,
                SigninOptionsControl,
                lockoutTextControl,
                new SubmitButtonControl(this, pinControl)
            };
        }

        public override LoginPages GetPageInfo()
        {
            return LoginPages.SMARTCARD_LOGIN;
        }

        public override void OnAdvise()
        {
            // Writes the current base values into the controls at advise time rather than keeping
            // those from GetControls.
            statusTextControl.Text = StatusText;
            lockoutTextControl.Text = LockoutText;
            base.OnAdvise();
        }

        public override void OnSelected()
        {
            base.OnSelected();

            // The custom message is set first, so the connection and device messages below take
            // precedence over it.
            if (!string.IsNullOrEmpty(message)) messageControl.Text = message;

            if (!ClientStatus.UserConnected)
            {
                messageControl.Text = "GateKeeper user not connected";
                return;
            }

            if(ClientStatus.DeviceType != DeviceType.SmartCard)
            {
                messageControl.Text = "User not connected via smartcard";
                return;
            }

            // The user name replaces the "SMARTCARD LOGIN" label only when both checks pass.
            loginMethodControl.Text = ClientStatus.UserName;
            
        }

        public override LoginStructure OnLogin()
        {
            // Repeats the OnSelected checks at submit time; each failure returns an error status
            // without calling the service.
            if (!ClientStatus.UserConnected)
            {
                return new LoginStructure()
                {
                    StatusInfo = new StatusInfo()
                    {
                        Icon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR,
                        Text = "GateKeeper user is not currently connected"
                    }
                };
            }
            else if (ClientStatus.DeviceType != DeviceType.SmartCard)
            {
                return new LoginStructure()
                {
                    StatusInfo = new StatusInfo()
                    {
                        Icon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR,
                        Text = "A different login method or device is currently active"
                    }
                };
            }

            // Background false and CredUI true are fixed for this page; only the PIN varies.
            var dto = new CPSmartCardLoginDto()
            {
                Background = false,
                CredUI = true,
                Pin = pinControl.Text
            };

            // RunSync blocks until the service answers; SessionId comes from the base page.
            var result = AsyncHelper.RunSync(() => APICalls.CPFindCredentialsSmartCard(dto, SessionId));

            if (result.Succeeded && result.Data is not null)
            {
                var findCredentialsResponse = result.Data;

                // Cleared on both outcomes, so the entered PIN does not stay in the field.
                pinControl.Text = string.Empty;

                return LoginStructureHelper.CreateLoginStructureBasedOnResponseCode(Context, findCredentialsResponse);
            }

            pinControl.Text = string.Empty;

            // A failed call or one with no data yields an empty LoginStructure with no status.
            return new LoginStructure();
        }

    }
}
