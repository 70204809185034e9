/*
 * Shows an admin access login tile whose password the server checks. A correct password moves the
 * user on to the Windows login page; any other answer keeps them on this page with an error
 * status. GetControls builds the password box and keeps a reference to it, so OnLogin can read its
 * text later. The constructor stores TimeoutSeconds in the inherited _timeoutSeconds field, and
 * selecting the page calls StartTimeout. The prompt text about the time limit is built from the
 * same TimeoutSeconds value.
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
    public sealed class AdminAccessPage : CredentialPage
    {
        /// <summary>
        /// Assigned only in GetControls and read in OnLogin, so the controls must be built before a
        /// login is submitted.
        /// </summary>
        private PasswordTextControl adminAccessControl;
        private readonly int TimeoutSeconds = 120;

        public AdminAccessPage(IGKCPContext context)
            : base(context)
        {
            // Sets the timeout
            _timeoutSeconds = TimeoutSeconds;
        }

        public override IEnumerable<CredentialControl> GetControls()
        {
            // A new control is created on every call and replaces the one OnLogin will read.
            adminAccessControl = new PasswordTextControl(this, "", "ADMIN ACCESS PASSWORD", true);
            return new List<CredentialControl>
            {
                IconControl,
                TitleControl,
                new SmallTextControl(this, "ADMIN ACCESS LOGIN"),
                new SmallTextControl(this, "Enter the admin access password to continue."),
                adminAccessControl,
                new SmallTextControl(this, "You have " + TimeoutSeconds + " seconds to enter the password."),
                SigninOptionsControl,
                new SubmitButtonControl(this, adminAccessControl)
            };
        }

        public override void OnSelected()
        {
            base.OnSelected();
            StartTimeout();
        }

        public override LoginPages GetPageInfo()
        {
            return LoginPages.AdminAccessPage;
        }

        public override LoginStructure OnLogin()
        {
            CPLogHelper.Info("");
            // A null or empty entry is rejected here and no server call is made.
            if (string.IsNullOrEmpty(adminAccessControl.Text))
            {
                return new LoginStructure
                {
                    StatusInfo = new StatusInfo
                    {
                        Icon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR,
                        Text = "Admin Access Password is Required"
                    }
                };
            }
            else
            {
                // CredUI records whether the prompt is the Windows credentials dialog rather than
                // the logon screen. The typed password is passed as it is.
                var dto = new CPAdminOrRecoveryCodeAccessDto
                {
                    CredUI = Usage == _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CREDUI,
                    Password = adminAccessControl.Text,
                };
                // RunSync waits for the validation call to finish, so the tile blocks until the
                // server answers.
                var result = AsyncHelper.RunSync(() => APICalls.CPValidateAdminAccess(dto, SessionId));
                // Both the call result and the server's own Success flag must be true. If the call
                // goes through but the server says no, the code falls through to the
                // incorrect-password status.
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
                        Text = "Admin Access Password is incorrect"
                    }
                };
            }

        }
    }
}
