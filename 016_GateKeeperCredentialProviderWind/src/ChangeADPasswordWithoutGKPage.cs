/*
 * Presents a change-password form for the Windows account already held in the context, with a
 * 120-second limit. GetControls builds the fields, and OnSelected starts the timeout. OnLogin
 * checks that both entries are filled and identical, stores the new password in
 * Context.UpdatedPassword, and returns the credential together with that password. OnLoginResult
 * then reads the same UpdatedPassword: on success it rebuilds the Windows credential with it and
 * moves to AttemptToLoginPage for an automatic sign-in. Any other result goes to the base page.
 */
using CredProvider.NET.Interop2;
using GateKeeper.CredentialProviderCommon.Windows.Enums;
using GateKeeper.CredentialProviderCommon.Windows.Helpers;
using GateKeeper.CredentialProviderCommon.Windows.Models;
using System;
using System.Collections.Generic;
using System.Net;
using System.Runtime.InteropServices;

namespace GateKeeper.CredentialProvider.Windows
{
    [ClassInterface(ClassInterfaceType.None)]
    public sealed class ChangeADPasswordWithoutGKPage : CredentialPage
    {
        PasswordTextControl newPasswordControl;
        PasswordTextControl confirmPasswordControl;

        /// <summary>
        /// One value drives both the limit copied into the inherited _timeoutSeconds field and the
        /// seconds quoted in the on-screen message, so changing it keeps the two in step.
        /// </summary>
        private readonly int TimeoutSeconds = 120;

        public ChangeADPasswordWithoutGKPage(IGKCPContext context) : base(context)
        {
            // The page needs the Windows credential held in the context; without it the error is
            // logged and the user is sent to the home page.
            if(Context.WindowsLoginCredential is null)
            {
                CPLogHelper.Error("Windows login credential cannot be null for ChangeADPasswordWithoutGKPage.");
                GoToHomePage(); // Redirect to a safe page if validation fails.
            }

            _timeoutSeconds = TimeoutSeconds;
        }

        public override IEnumerable<CredentialControl> GetControls()
        {
            newPasswordControl = new PasswordTextControl(this, "", "NEW PASSWORD",true);
            confirmPasswordControl = new PasswordTextControl(this, "", "CONFIRM PASSWORD");

            String userNameWithDomain = $"{Context.WindowsLoginCredential.Domain}\\" +
                $"{Context.WindowsLoginCredential.UserName}";

            var UIControls = new List<CredentialControl>()
            {
                IconControl,
                TitleControl,
                new SmallTextControl(this, "CHANGE PASSWORD"),
                new SmallTextControl(this, userNameWithDomain),
                newPasswordControl,
                confirmPasswordControl,
                new SmallTextControl(this, $"You have {TimeoutSeconds} seconds to change your password."),
                HomeControl,
                new SubmitButtonControl(this, confirmPasswordControl)
            };

            return UIControls;
        }

        public override void OnSelected()
        {
            base.OnSelected();
            StartTimeout();
        }

        public override LoginPages GetPageInfo()
        {
            return LoginPages.ChangeADPassword;
        }

        public override StatusInfo OnLoginResult(LoginResult result)
        {
            // Handle the flow where password is successfully changed
            if (result == LoginResult.Success)
            {
                
                CPLogHelper.Info("Password changed successfully; proceeding to automatic login.");

                // Ensure the credential is updated with the new password.
                if (Context.WindowsLoginCredential != null && !string.IsNullOrEmpty(Context.UpdatedPassword))
                {
                    // A new NetworkCredential is built because only the password changes; the user
                    // name and domain are carried over from the old credential.
                    Context.WindowsLoginCredential = new NetworkCredential(
                        Context.WindowsLoginCredential.UserName,
                        Context.UpdatedPassword,
                        Context.WindowsLoginCredential.Domain
                    );

                    // Navigate to the AttemptToLoginPage to auto-login with the updated credential.
                    ChangePage(new AttemptToLoginPage(Context, 3000));

                    // No icon and no text, since the page has already moved on to the login
                    // attempt.
                    return new StatusInfo
                    {
                        Icon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_NONE,
                        Text = string.Empty
                    };
                }
                else
                {
                    CPLogHelper.Error("Windows login credential or updated password is null after password change.");
                    GoToHomePage(); // Redirect to a safe page if the credential is invalid.

                    // The password change itself succeeded, so the message tells the user to sign
                    // in from the home page.
                    return new StatusInfo
                    {
                        Icon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR,
                        Text = "Successfully updated the password. Redirecting to home page to login."
                    };
                }
            }

            // Call the base method to handle other results.
            return base.OnLoginResult(result);
        }

        public override LoginStructure OnLogin()
        {
            CPLogHelper.Info("");

            // Both fields must be filled before the match check, because an empty pair would
            // otherwise pass as equal.
            if (string.IsNullOrEmpty(newPasswordControl.Text) || string.IsNullOrEmpty(confirmPasswordControl.Text))
            {
                return new LoginStructure
                {
                    StatusInfo = new StatusInfo { Icon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR, Text = "New and confirm password fields cannot be empty" }
                };
            }
                
            // C# string inequality is ordinal and case-sensitive, so "Secret1" and "secret1" are
            // rejected as different.
            if(newPasswordControl.Text != confirmPasswordControl.Text)
            {
                return new LoginStructure
                {
                    StatusInfo = new StatusInfo { Icon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR, Text = "New and confirm passwords do not match" }
                };
            }

            // Stored in the context before returning so that OnLoginResult can rebuild the
            // credential with it once the change reports success.
            Context.UpdatedPassword = newPasswordControl.Text;

            return new LoginStructure
            {
                Credential = Context.WindowsLoginCredential,
                UpdatedPassword = Context.UpdatedPassword,
            };
        }

    }
}
