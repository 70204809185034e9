/*
 * Lets a user log in with a recovery code that the server validates. A valid code leads to the
 * Windows login page; an empty or rejected code keeps the user here with an error status. It
 * follows the same steps as the admin access page and sends the same DTO type, but to a different
 * API call. Its 120-second timeout starts when the page is selected.
 */
using CredProvider.NET.Interop2;
using GateKeeper.Common;
using GateKeeper.CredentialProviderCommon.Windows.Enums;
using GateKeeper.CredentialProviderCommon.Windows.Helpers;
using GateKeeper.CredentialProviderCommon.Windows.Models;
using GateKeeper.DataService.Windows;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace GateKeeper.CredentialProvider.Windows
{
    [ClassInterface(ClassInterfaceType.None)]
    public sealed class RecoveryCodePage : CredentialPage
    {
        private PasswordTextControl recoveryCodeControl;
        private readonly int TimeoutSeconds = 120;

        public RecoveryCodePage(IGKCPContext context)
            : base(context)
        {
            // Sets the timeout
            _timeoutSeconds = TimeoutSeconds;
        }

        public override IEnumerable<CredentialControl> GetControls()
        {
            // A new control is built on each GetControls call, and OnLogin reads whichever one was
            // created last.
            recoveryCodeControl = new PasswordTextControl(this, "", "RECOVERY CODE", true);
            return new List<CredentialControl>
            {
                IconControl,
                TitleControl,
                new SmallTextControl(this, "RECOVERY CODE LOGIN"),
                new SmallTextControl(this, "Enter your recovery code to continue."),
                recoveryCodeControl,
                new SmallTextControl(this, "You have " + TimeoutSeconds + " seconds to enter the code."),
                SigninOptionsControl,
                new SubmitButtonControl(this, recoveryCodeControl)
            };
        }

        public override void OnSelected()
        {
            base.OnSelected();
            StartTimeout();
        }

        public override LoginPages GetPageInfo()
        {
            return LoginPages.RecoveryCodePage;
        }

        public override LoginStructure OnLogin()
        {
            CPLogHelper.Info("");
            // The test is the reverse of the admin access page's: the empty-input error is the
            // final return.
            if (!string.IsNullOrEmpty(recoveryCodeControl.Text))
            {
                var dto = new CPAdminOrRecoveryCodeAccessDto
                {
                    CredUI = Usage == _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CREDUI,
                    Password = recoveryCodeControl.Text,
                };
                // Waits for the server's verdict on the code. CredUI records whether the prompt is
                // the credentials dialog.
                var result = AsyncHelper.RunSync(() => APICalls.CPValidateRecoveryCode(dto, SessionId));
                // Both a successful call and a true Success flag are needed to move on; anything
                // else gives the incorrect-code status.
                if (result.Succeeded && result.Data.Success)
                {
                    return new LoginStructure
                    {
                        NextPage = new WindowsLoginPage(Context),
                    };
                }
                return new LoginStructure
                {
                    StatusInfo = new StatusInfo
                    {
                        Icon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR,
                        Text = "Recovery code is incorrect"
                    }
                };
            }
            return new LoginStructure
            {
                StatusInfo = new StatusInfo
                {
                    Icon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR,
                    Text = "Recovery code is required"
                }
            };
        }
    }
}
