/*
 * Lets the user set a new Active Directory password within a timeout. OnLogin checks the two
 * password fields, keeps the new password in Context.UpdatedPassword and submits it with the
 * current credential. On success, OnLoginResult saves a credential with the new password through
 * UpdateCredential, puts it in the context, clears the pending password and moves to
 * AttemptToLoginPage to log in. Context.UpdatedPassword is the state that carries the new password
 * from OnLogin to OnLoginResult. The timeout starts only when the page is selected.
 */
using GateKeeper.Common;
using GateKeeper.CredentialProviderCommon.Windows.Enums;
using GateKeeper.CredentialProviderCommon.Windows.Helpers;
using GateKeeper.CredentialProviderCommon.Windows.Models;
using System.Collections.Generic;
using System.Net;
using System.Runtime.InteropServices;
using CredProvider.NET.Interop2;

namespace GateKeeper.CredentialProviderCredUI.Windows
{
    [ClassInterface(ClassInterfaceType.None)]
    public sealed class ChangeADPasswordPage : CredentialPage
    {
        /// <summary>
        /// Both password fields are created in GetControls and read in OnLogin.
        /// </summary>
        private PasswordTextControl newPasswordControl;
        private PasswordTextControl confirmPasswordControl;
        /// <summary>
        /// The same 120-second value feeds the base timeout and the on-screen message.
        /// </summary>
        private readonly int TimeoutSeconds = 120;

        public ChangeADPasswordPage(IGKCPContext context) : base(context)
        {
            // Set in the constructor so the timeout started in OnSelected uses 120 seconds.
            _timeoutSeconds = TimeoutSeconds;
        }

        public override IEnumerable<CredentialControl> GetControls()
        {
            newPasswordControl = new PasswordTextControl(this, "", "NEW PASSWORD", true) { };
            confirmPasswordControl = new PasswordTextControl(this, "", "CONFIRM PASSWORD") { };
            // Requires Context.ChosenCredential and its Credential to be set. Example: Domain
            // "CORP" and UserName "jdoe" give "CORP\jdoe".
            string username = Context.ChosenCredential.Credential.Domain + "\\" +Context.ChosenCredential.Credential.UserName;
            return new List<CredentialControl>()
            {
                IconControl,
                TitleControl,
                new SmallTextControl(this, "CHANGE PASSWORD"),
                new SmallTextControl(this, username),
                newPasswordControl,
                confirmPasswordControl,
                new SmallTextControl(this, "You have "+TimeoutSeconds.ToString()+" seconds to change your password."),
                HomeControl,
                new SubmitButtonControl(this, confirmPasswordControl)
            };
        }

        public override void OnSelected()
        {
            base.OnSelected();
            // The countdown starts after the base selection handling has run.
            StartTimeout();
        }

        public override LoginPages GetPageInfo() => LoginPages.ChangeADPassword;

        public override StatusInfo OnLoginResult(LoginResult result)
        {
            // Only a successful result is handled here; every other result goes to the base
            // implementation.
            if (result == LoginResult.Success)
            {
                //Reaching here means verified username and current password
                CPLogHelper.Info($"UpdatingPasssword::{Context.ChosenCredential.Credential.Domain}\\{Context.ChosenCredential.Credential.UserName}");

                //Update credential store for future use as it has been updated in Active Directory
                NetworkCredential newCredential = new NetworkCredential(Context.ChosenCredential.Credential.UserName, Context.UpdatedPassword, Context.ChosenCredential.Credential.Domain);
                // Blocks until the stored credential has been updated, before the context is
                // changed.
                AsyncHelper.RunSync(() => UpdateCredential(Context.ChosenCredential.CredentialID, newCredential));

                // Puts the new password into the context credential, so the next page's OnLogin
                // logs in with it.
                Context.ChosenCredential.Credential = newCredential;
                // Clearing the pending password means a later success on this page cannot apply an
                // old value.
                Context.UpdatedPassword = null;

                ChangePage(new AttemptToLoginPage(Context));

                // Returns an empty status with no icon, so no message is shown while the page
                // changes.
                return new StatusInfo() { Icon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_NONE, Text = string.Empty };
            }
            return base.OnLoginResult(result);
        }

        public override LoginStructure OnLogin()
        {
            CPLogHelper.Info();
            // The empty check runs before the match check, so two empty fields report "cannot be
            // empty" rather than a match.
            if (string.IsNullOrEmpty(newPasswordControl.Text) || string.IsNullOrEmpty(confirmPasswordControl.Text))
            {
                return new LoginStructure()
                {
                    StatusInfo = new StatusInfo()
                    {
                        Icon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR,
                        Text = "New and confirm password fields cannot be empty"
                    }
                };
            }
            // Uses ordinal, case-sensitive string comparison: "Abc" and "abc" do not match.
            if (newPasswordControl.Text != confirmPasswordControl.Text)
            {
                return new LoginStructure()
                {
                    StatusInfo = new StatusInfo()
                    {
                        Icon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR,
                        Text = "New and confirm passwords do not match"
                    }
                };
            }
            // The credential submitted still holds the current password, which is checked, while
            // the new password travels in UpdatedPassword.
            Context.UpdatedPassword = newPasswordControl.Text;
            return new LoginStructure()
            {
                Credential = Context.ChosenCredential.Credential,
                UpdatedPassword = Context.UpdatedPassword
            };
        }
    }
}
