/*
 * Changes the PIN of the device behind Provider.ChosenCredential and then continues sign-in.
 * OnLogin checks that both fields are filled. It then sends the old and new PIN with the
 * credential's DeviceID and the session id, and blocks for the answer. On success it opens
 * VerifyPasswordPage if the credential requires a password; otherwise it returns the credential
 * for login. Any failure returns an error status. SmartCardPINPage opens this page after setting
 * ChosenCredential, which both GetControls-driven submission and the update call depend on.
 */
using CredProvider.NET.Interop2;
using GateKeeper.DataService.Windows;
using GateKeeper.Common;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security;

using GateKeeper.CredentialProviderCommon.Windows.Enums;
using GateKeeper.CredentialProviderCommon.Windows.CPHelpers;
namespace GateKeeper.CredentialProvider.Remote
{
    [ClassInterface(ClassInterfaceType.None)]
    public sealed class UpdatePINPage : CredentialPage
    {
        PasswordTextControl oldPinControl;
        PasswordTextControl newPinControl;

        public UpdatePINPage(GKCP provider) : base(provider)
        {
        }

        public override IEnumerable<CredentialControl> GetControls()
        {
            oldPinControl = new PasswordTextControl(this, "", "OLD PIN", true);
            // Only the old-PIN field starts focused; the submit button is tied to the new-PIN
            // field.
            newPinControl = new PasswordTextControl(this, "", "NEW PIN", false);

            var home = new CommandLinkControl(this, "Home");
            home.Clicked += (e, m) =>
            {
                GoToHomePage();
            };

            return new List<CredentialControl>
            {
                IconControl,
                TitleControl,
                new SmallTextControl(this, "UPDATE PIN"),
                new SmallTextControl(this, "Please set a new PIN"),
                oldPinControl,
                newPinControl,
                home,
                new SubmitButtonControl(this, newPinControl)
            };
        }

        public override LoginPages GetPageInfo()
        {
            return LoginPages.CHANGE_PIN_PAGE;
        }

        public override LoginStructure OnLogin()
        {
            Serilog.Log.Information(LogMethodCall.MethodCall(""));

            // Only emptiness is checked locally; any other PIN rule is decided by the service's
            // reply.
            if (string.IsNullOrEmpty(oldPinControl.Text) || string.IsNullOrEmpty(newPinControl.Text))
            {
                return new LoginStructure
                {
                    StatusInfo = new StatusInfo
                    {
                        Icon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR,
                        Text = "Old and new PINs cannot be empty"
                    }
                };
            }

            // .Result blocks until the service answers.
            Result<CPUpdateResponse> updateResult = APICalls.CPUpdatePin(new CPUpdatePinDto
            {
                DeviceID = Provider.ChosenCredential.DeviceID,
                OldPin = oldPinControl.Text,
                NewPin = newPinControl.Text,
                CredUI = true
            }, Provider.SessionId).Result;

            // There are three failure outcomes: the call did not succeed, the data is null, or
            // Success is false. Only the last one can show the service's own message.
            if (updateResult.Succeeded)
            {
                var updateResponse = updateResult.Data;

                if (updateResponse == null)
                {
                    return new LoginStructure
                    {
                        StatusInfo = new StatusInfo
                        {
                            Icon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR,
                            Text = "Failed to update PIN"
                        }
                    };
                }

                if (updateResponse.Success)
                {
                    // Same branching as SmartCardPINPage's non-expired path: a password check if
                    // required, otherwise direct login.
                    if (Provider.ChosenCredential.RequirePassword)
                    {
                        return new LoginStructure
                        {
                            NextPage = new VerifyPasswordPage(Provider)
                        };
                    }
                    else
                    {
                        return new LoginStructure
                        {
                            Credential = Provider.ChosenCredential.Credential
                        };
                    }
                }

                // Uses the service's Message when present; a null Message gives "Failed to update
                // PIN".
                return new LoginStructure
                {
                    StatusInfo = new StatusInfo
                    {
                        Icon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR,
                        Text = updateResponse.Message ?? "Failed to update PIN"
                    }
                };
            }

            return new LoginStructure
            {
                StatusInfo = new StatusInfo
                {
                    Icon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR,
                    Text = "Failed to update PIN"
                }
            };
        }
    }
}
