/*
 * Lets the user replace the PIN of the chosen token credential within 120 seconds, then continue
 * the login with it. OnSelected starts the timeout. OnLogin requires both PINs and sends them,
 * with the credential's DeviceID, to the service synchronously. On success it clears the
 * credential's PINExpired flag and builds the login structure for Context.ChosenCredential, so
 * that credential must be set before OnLogin.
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
    public sealed class UpdatePINPage : CredentialPage
    {
        private PasswordTextControl oldPinControl;
        private PasswordTextControl newPinControl;
        /// <summary>
        /// Printed in the notice and passed to the base timeout, so both say 120.
        /// </summary>
        private readonly int TimeoutSeconds = 120;

        public UpdatePINPage(IGKCPContext context) : base(context)
        {
            // Handed to the inherited _timeoutSeconds field before OnSelected calls StartTimeout.
            _timeoutSeconds = TimeoutSeconds;
        }

        public override IEnumerable<CredentialControl> GetControls()
        {
            // Kept in fields so OnLogin reads the values the user typed; the submit button is tied
            // to the new-PIN field.
            oldPinControl = new PasswordTextControl(this, "", "ENTER CURRENT PIN", true);
            newPinControl = new PasswordTextControl(this, "", "CREATE NEW PIN", false);

            return new List<CredentialControl>
            {
                IconControl,
                TitleControl,
                new SmallTextControl(this, "UPDATE PIN FOR YOUR TOKEN"),
                new SmallTextControl(this, "Enter Current PIN"),
                oldPinControl,
                new SmallTextControl(this, "Create New PIN"),
                newPinControl,
                new SmallTextControl(this, $"You have {TimeoutSeconds} seconds to create your PIN."),
                HomeControl,
                new SubmitButtonControl(this, newPinControl),
            };
        }

        public override void OnSelected()
        {
            base.OnSelected();
            StartTimeout();
        }

        public override LoginPages GetPageInfo()
        {
            return LoginPages.HANDLE_TOKEN_GK_CLOUD_UPN_NOT_UPDATED;
        }

        public override LoginStructure OnLogin()
        {
            CPLogHelper.Info();

            // Only emptiness is checked here; both values go to the service as entered.
            if (string.IsNullOrEmpty(oldPinControl.Text) || string.IsNullOrEmpty(newPinControl.Text))
            {
                return new LoginStructure()
                {
                    StatusInfo = new StatusInfo()
                    {
                        Icon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR,
                        Text = "Old and new PINs cannot be empty"
                    }
                };
            }

            var dto = new CPUpdatePinDto
            {
                DeviceID = Context.ChosenCredential.DeviceID,
                OldPin = oldPinControl.Text,
                NewPin = newPinControl.Text,
                CredUI = true
            };

            // RunSync blocks until the service answers.
            var result = AsyncHelper.RunSync(() => APICalls.CPUpdatePin(dto, SessionId));

            // There are two levels of failure: the call itself failing, and a response that is
            // missing or reports Success false.
            if (result.Succeeded)
            {
                var response = result.Data;

                if (response is null || !response.Success)
                {
                    // Shows the service's message when there is one; a null response or a null
                    // message falls back to "Failed to update PIN".
                    return new LoginStructure()
                    {
                        StatusInfo = new StatusInfo()
                        {
                            Icon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR,
                            Text = response?.Message ?? "Failed to update PIN"
                        }
                    };
                }
                else
                {
                    // Cleared on the shared chosen credential before the login structure is built
                    // from it.
                    Context.ChosenCredential.PINExpired = false;

                    return LoginStructureHelper.CreateLoginStructureForChosenCredential(Context);
                }

            }
            else
            {
                // A failed call gets the same generic text as a null response.
                return new LoginStructure()
                {
                    StatusInfo = new StatusInfo()
                    {
                        Icon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR,
                        Text = "Failed to update PIN"
                    }
                };
            }
        }
    }
}
