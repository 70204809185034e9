/*
 * Shows a page that asks for the current token PIN and a new one, gives the user 120 seconds, and
 * sends both to the service on submit. GetControls builds the two PIN fields and stores them, and
 * OnLogin later reads them, so the controls must exist before a login is attempted. On success the
 * chosen credential's expired-PIN flag is cleared and the normal login for that credential is
 * built. Every other outcome returns an error status.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;
using GateKeeper.CredentialProviderCommon.Windows.Enums;
using CredProvider.NET.Interop2;
using GateKeeper.CredentialProviderCommon.Windows.Helpers;
using GateKeeper.Common;
using GateKeeper.DataService.Windows;
using GateKeeper.CredentialProviderCommon.Windows.Models;

namespace GateKeeper.CredentialProvider.Windows
{
    [ClassInterface(ClassInterfaceType.None)]
    public sealed class UpdatePINPage : CredentialPage
    {
        private PasswordTextControl? oldPinControl;
        private  PasswordTextControl? newPinControl;
        /// <summary>
        /// Feeds both the base-class timeout and the countdown text, so the two always agree.
        /// </summary>
        private readonly int TimeoutSeconds = 120;

        public UpdatePINPage(IGKCPContext context) : base(context)
        {
            _timeoutSeconds = TimeoutSeconds;
        }

        public override IEnumerable<CredentialControl> GetControls()
        {
            // Each call makes new controls and replaces these fields, so OnLogin reads whichever
            // pair was built last.
            oldPinControl = new PasswordTextControl(this, "", "ENTER CURRENT PIN", true);
            newPinControl = new PasswordTextControl(this, "", "CREATE NEW PIN", false);

            return new List<CredentialControl>()
            {
                IconControl,
                TitleControl,
                new SmallTextControl(this, "UPDATE PIN FOR YOUR TOKEN"),
                new SmallTextControl(this, "Enter Current PIN"),
                oldPinControl,
                new SmallTextControl(this, "Create New PIN"),
                newPinControl!,
                new SmallTextControl(this, "You have " + (TimeoutSeconds.ToString()) + " seconds to create your PIN."),
                HomeControl,
                new SubmitButtonControl(this, newPinControl!),
            };
        }

        public override void OnSelected()
        {
            base.OnSelected();
            // The countdown restarts each time the page is selected, after the base selection
            // work.
            StartTimeout();
        }

        public override LoginPages GetPageInfo()
        {
            return LoginPages.UpdatePIN;
        }

        public override LoginStructure OnLogin()
        {
            CPLogHelper.Info();
            // If either field is empty, it stops here before any service call.
            if (string.IsNullOrEmpty(oldPinControl!.Text) || string.IsNullOrEmpty(newPinControl!.Text))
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

            var dto = new CPUpdatePinDto()
            {
                DeviceID = this.Context.ChosenCredential!.DeviceID,
                OldPin = oldPinControl!.Text,
                NewPin = newPinControl!.Text,
                CredUI = this.Usage == _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CREDUI,
            };
            // Blocks the calling thread until the asynchronous update finishes.
            var result = AsyncHelper.RunSync(() => APICalls.CPUpdatePin(dto, this.SessionId));
            if (result.Succeeded)
            {
                // A completed call is not enough: a missing body or Success=false still fails,
                // showing the service's message when there is one.
                if (result.Data is null || !result.Data.Success)
                {
                    return new LoginStructure()
                    {
                        StatusInfo = new StatusInfo()
                        {
                            Icon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR,
                            Text = result.Data?.Message ?? "Failed to update PIN"
                        }
                    };
                }
                else
                {
                    // Cleared before the login structure is built, and that step reads the chosen
                    // credential from Context.
                    Context.ChosenCredential!.PINExpired = false;
                    return LoginStructureHelper.CreateLoginStructureForChosenCredential(Context);
                }
            }
            else
            {
                // The call itself did not succeed, so a fixed message is shown and the result is
                // not inspected further.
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
