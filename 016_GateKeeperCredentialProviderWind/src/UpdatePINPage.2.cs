/*
 * A credential page collects the current and new PIN and sends them, with the chosen credential's
 * device ID and the provider's session, to the PIN update call. When the service accepts, it
 * clears the credential's expired-PIN flag and returns the logon structure for that credential.
 * Empty fields, a failed call or a refusing response each return an error status instead.
 * GetControls must run before OnLogin, because it creates the two fields that OnLogin reads.
 */
using System.Collections.Generic;
using CredProvider.NET.Interop2;
using GateKeeper.Common;
using GateKeeper.DataService.Windows;
using Serilog;
using System.Runtime.InteropServices;

namespace GateKeeper.CredentialProvider.Windows
{
    [ClassInterface(ClassInterfaceType.None)]
    public sealed class UpdatePINPage : CredentialPage
    {
        private PasswordTextControl oldPinControl;
        private PasswordTextControl newPinControl;

        public UpdatePINPage(GKCP provider) : base(provider)
        {
        }

        public override IEnumerable<CredentialControl> GetControls()
        {
            oldPinControl = new PasswordTextControl(this, "", "ENTER CURRENT PIN", true);
            newPinControl = new PasswordTextControl(this, "", "CREATE NEW PIN", false);
            CommandLinkControl homeLink = new CommandLinkControl(this, "Home");
            // The Home link leaves the page without sending anything.
            homeLink.Clicked += (e, m) => GoToHomePage();

            // List order is the on-screen order, and the submit button is attached to the new PIN
            // field.
            List<CredentialControl> controls = new List<CredentialControl>
            {
                IconControl,
                TitleControl,
                new SmallTextControl(this, "UPDATE PIN FOR YOUR TOKEN"),
                new SmallTextControl(this, "Enter Current PIN"),
                oldPinControl,
                new SmallTextControl(this, "Create New PIN"),
                newPinControl,
                homeLink,
                new SubmitButtonControl(this, newPinControl)
            };
            return controls;
        }

        public override LoginPages GetPageInfo()
        {
            return LoginPages.CHANGE_PIN_PAGE;
        }

        public override LoginStructure OnLogin()
        {
            Log.Information(LogMethodCall.MethodCall());
            // Both fields are checked before any call, so an empty PIN never reaches the service.
            if (string.IsNullOrEmpty(oldPinControl.Text) || string.IsNullOrEmpty(newPinControl.Text))
            {
                return new LoginStructure {
                    StatusInfo = new StatusInfo {
                        Icon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR,
                        Text = "Old and new PINs cannot be empty"
                    }
                };
            }
            // Result blocks this logon call until the service answers, and CredUI tells the
            // service whether the page runs in the credential UI scenario.
            var pinUpdateResult = APICalls.CPUpdatePin(new CPUpdatePinDto
            {
                DeviceID = Provider.ChosenCredential.DeviceID,
                OldPin = oldPinControl.Text,
                NewPin = newPinControl.Text,
                CredUI = Usage == _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CREDUI
            }, Provider.SessionId).Result;

            // Failure is checked at two levels: the call itself, then the Success flag in the
            // returned data.
            if (pinUpdateResult.Succeeded)
            {
                CPUpdateResponse response = pinUpdateResult.Data;
                if (response == null || !response.Success)
                {
                    // The service's own message is shown when it sends one, and the generic text
                    // covers a missing response or message.
                    return new LoginStructure {
                        StatusInfo = new StatusInfo {
                            Icon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR,
                            Text = response?.Message ?? "Failed to update PIN"
                        }
                    };
                }
                // The expired flag is cleared only after the service confirms the change.
                Provider.ChosenCredential.PINExpired = false;
                return CreateLoginStructureForChosenCredential();
            }
            else
            {
                return new LoginStructure {
                    StatusInfo = new StatusInfo {
                        Icon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR,
                        Text = "Failed to update PIN"
                    }
                };
            }
        }
    }
}
