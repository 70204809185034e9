/*
 * Lets the user set a new password for the chosen domain credential within a 120-second window.
 * OnLogin checks that the two password fields are filled and equal, stores the new password in
 * Context.UpdatedPassword, and returns the current credential together with it. When the result is
 * Success, OnLoginResult saves a NetworkCredential holding the new password through
 * UpdateCredential, puts it on the chosen credential, and moves to an AttemptToLoginPage that logs
 * in with it after 3000 ms. Every other result goes to the base class. Context.ChosenCredential
 * must be set before GetControls runs.
 */
using CredProvider.NET.Interop2;
using GateKeeper.Common;
using GateKeeper.CredentialProviderCommon.Windows.Enums;
using GateKeeper.CredentialProviderCommon.Windows.Helpers;
using GateKeeper.CredentialProviderCommon.Windows.Models;
using System.Collections.Generic;
using System.Net;
using System.Runtime.InteropServices;

namespace GateKeeper.CredentialProvider.Windows
{
    [ClassInterface(ClassInterfaceType.None)]
    public sealed class ChangeADPasswordPage : CredentialPage
    {
        PasswordTextControl newPasswordControl;
        PasswordTextControl confirmPasswordControl;

        /// <summary>
        /// Used in the message built by GetControls and copied into the base class's
        /// _timeoutSeconds by the constructor, so the number shown and the number stored are the
        /// same.
        /// </summary>
        private readonly int TimeoutSeconds = 120;

        public ChangeADPasswordPage(IGKCPContext context) : base(context)
        {
            _timeoutSeconds = TimeoutSeconds;
        }

        public override IEnumerable<CredentialControl> GetControls()
        {
            newPasswordControl = new PasswordTextControl(this, "", "NEW PASSWORD", true);
            confirmPasswordControl = new PasswordTextControl(this, "", "CONFIRM PASSWORD");

            var username = Context.ChosenCredential.Credential.Domain + "\\" + Context.ChosenCredential.Credential.UserName;

            return new List<CredentialControl>
            {
                IconControl,
                TitleControl,
                new SmallTextControl(this, "CHANGE PASSWORD"),
                new SmallTextControl(this, username),
                newPasswordControl,
                confirmPasswordControl,
                new SmallTextControl(this, "You have " + TimeoutSeconds.ToString() + " seconds to change your password."),
                HomeControl,
                new SubmitButtonControl(this, confirmPasswordControl)
            };
        }

        public override void OnSelected()
        {
            base.OnSelected();
            StartTimeout();
        }

        public override LoginPages GetPageInfo()
        {
            return LoginPages.ChangePasswordPage;
        }

        public override StatusInfo OnLoginResult(LoginResult result)
        {
            if(result == LoginResult.Success)
            {
                CPLogHelper.Info("UpdatingPasssword::" + Context.ChosenCredential.Credential.Domain + @"\" + Context.ChosenCredential.Credential.UserName);

                // Built before UpdatedPassword is cleared below. The user name and domain are
                // kept, and only the password changes.
                var newCredential = new NetworkCredential(Context.ChosenCredential.Credential.UserName, Context.UpdatedPassword, Context.ChosenCredential.Credential.Domain);

                // RunSync blocks until UpdateCredential finishes, so the chosen credential is
                // replaced only after the update call returns.
                AsyncHelper.RunSync(() => UpdateCredential(Context.ChosenCredential.CredentialID, newCredential));

                Context.ChosenCredential.Credential = newCredential;
                Context.UpdatedPassword = null;
                // since password successfully updated, lets retry the authentication and show the prompt upon success
                ChangePage(new AttemptToLoginPage(Context, 3000));

                return new StatusInfo
                {
                    Icon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_NONE,
                    Text = string.Empty
                };
            }

            return base.OnLoginResult(result);
        }

        public override LoginStructure OnLogin()
        {
            CPLogHelper.Info("");

            // Emptiness is checked first, so an empty pair gets the empty-field message rather
            // than the mismatch message.
            if (string.IsNullOrEmpty(newPasswordControl.Text) || string.IsNullOrEmpty(confirmPasswordControl.Text))
            {
                return new LoginStructure
                {
                    StatusInfo = new StatusInfo
                    {
                        Icon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR,
                        Text = "New and confirm password fields cannot be empty"
                    }
                };
            }

            // String inequality here is ordinal and case-sensitive, so "Secret1" and "secret1" are
            // rejected as different.
            if (newPasswordControl.Text != confirmPasswordControl.Text)
            {
                return new LoginStructure
                {
                    StatusInfo = new StatusInfo
                    {
                        Icon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR,
                        Text = "New and confirm passwords do not match"
                    }
                };
            }

            // Stored in the context so that OnLoginResult can build the new credential from it
            // after the login attempt.
            Context.UpdatedPassword = newPasswordControl.Text;

            return new LoginStructure
            {
                Credential = Context.ChosenCredential.Credential,
                UpdatedPassword = Context.UpdatedPassword
            };
        }
    }
}
