/*
 * Smartcard PIN entry page. It takes an optional message to show when selected. In the CredUI
 * scenario it reports whether a GateKeeper user is connected with a smartcard, and refuses to
 * submit otherwise. OnLogin sends the PIN to the credential lookup, clears the PIN field whatever
 * the outcome, and converts a successful response into a login structure with the base helper.
 * OnAdvise refreshes the status and lockout lines from the provider.
 */
using CredProvider.NET;
using CredProvider.NET.Interop2;
using GateKeeper.Common;
using GateKeeper.DataService.Windows;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace GateKeeper.CredentialProvider.Windows
{
    [ClassInterface(ClassInterfaceType.None)]
    public sealed class SmartCardPINPage : CredentialPage
    {
        /// <summary>
        /// An optional message, such as one supplied by the scan page, replaces the default prompt
        /// when the page is selected.
        /// </summary>
        public SmartCardPINPage(GKCP provider, string m = null) : base(provider)
        {
            message = m;
        }

        PasswordTextControl pinControl;
        SmallTextControl messageControl;

        public override IEnumerable<CredentialControl> GetControls()
        {
            pinControl = new PasswordTextControl(this, "", "SMARTCARD PIN", true);

            CommandLinkControl SignInLink = new CommandLinkControl(this, "Sign-in options");
            SignInLink.Clicked += (e, m) => ChangePage(new LoginOptionsPage(Provider));

            messageControl = new SmallTextControl(this, "Enter your Smartcard PIN");
            lockoutTextControl = new SmallTextControl(this, Provider.LockoutText);
            statusTextControl = new SmallTextControl(this, Provider.StatusText);

            return new List<CredentialControl>
            {
                IconControl,
                TitleControl,
                new SmallTextControl(this, "SMARTCARD LOGIN"),
                messageControl,
                pinControl,
                statusTextControl,
                SignInLink,
                lockoutTextControl,
                new SubmitButtonControl(this, pinControl),
            };
        }

        public override LoginPages GetPageInfo()
        {
            return LoginPages.SMARTCARD_PIN_PAGE;
        }

        SmallTextControl statusTextControl;
        SmallTextControl lockoutTextControl;

        public override void OnAdvise()
        {
            statusTextControl.Text = Provider.StatusText;
            lockoutTextControl.Text = Provider.LockoutText;
            base.OnAdvise();
        }

        string message = null;
        public override void OnSelected()
        {
            if (!string.IsNullOrEmpty(message))
            {
                messageControl.Text = message;
            }

            // In CredUI the prompt is replaced by the connection state or the connected user's
            // name, which overrides any message passed to the constructor.
            if(Usage == _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CREDUI)
            {
                if(Provider.ClientStatus.UserConnected == false)
                {
                    messageControl.Text = "GateKeeper user not connected";
                }
                else if(Provider.ClientStatus.DeviceType != DeviceType.SMARTCARD)
                {
                    messageControl.Text = "User not connected via smartcard";
                }
                else
                {
                    messageControl.Text = Provider.ClientStatus.UserName;
                }
            }

            base.OnSelected();
        }

        public override LoginStructure OnLogin()
        {
            // A foreground lookup, marked with Background false, that carries the typed PIN.
            CPSmartCardLoginDto CPLoginDto = new CPSmartCardLoginDto
            {
                Background = false,
                CredUI = Usage == _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CREDUI,
                Pin = pinControl.Text
            };

            // These checks apply only in CredUI. Other scenarios go straight to the lookup.
            if(CPLoginDto.CredUI)
            {
                if (Provider.ClientStatus.UserConnected == false)
                {
                    return new LoginStructure
                    {
                        StatusInfo = new StatusInfo
                        {
                            Icon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR,
                            Text = "GateKeeper user is not currently connected"
                        }
                    };
                }
                else if (Provider.ClientStatus.DeviceType != DeviceType.SMARTCARD)
                {
                    return new LoginStructure
                    {
                        StatusInfo = new StatusInfo
                        {
                            Icon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR,
                            Text = "A different login method or device is currently active"
                        }
                    };
                }
            }

            // Blocks until the smartcard credential lookup returns.
            Result<CPFindCredentialsResponse> response = APICalls.CPFindCredentialsSmartCard(CPLoginDto, Provider.SessionId).Result;

            if (response.Succeeded && response.Data != null)
            { 
                CPFindCredentialsResponse data2 = response.Data;

                // The PIN is cleared before the response is handled, so the field is empty on both
                // the success path and the failure path.
                pinControl.Text = string.Empty;
                return CreateLoginStructureBasedOnResponseCode(data2);
            }

            pinControl.Text = string.Empty;
            // An empty structure is returned when the lookup failed or returned no data.
            return new LoginStructure();
        }
    }
}
