
/*
 * Collects a new password for the Windows domain account already held in the context and passes it
 * to the login flow. Once the change succeeds, it rebuilds the credential and moves on to an
 * automatic sign-in. OnSelected starts a 120-second timeout. OnLogin checks the two entries and
 * stores the new password in Context.UpdatedPassword. OnLoginResult reads that stored value back,
 * so a successful OnLoginResult depends on OnLogin having run first.
 */
using GateKeeper.CredentialProviderCommon.Windows.Helpers;

namespace GateKeeper.CredentialProviderCredUI.Windows
{
    using GateKeeper.CredentialProviderCommon.Windows.Enums;
    using GateKeeper.CredentialProviderCommon.Windows.Models;
    using System.Collections.Generic;
    using global::CredProvider.NET.Interop2;

    /// <summary>
    /// With ClassInterfaceType.None no class interface is generated, so COM callers reach the page
    /// only through the interfaces it implements.
    /// </summary>
    [System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.None)]
    public sealed class ChangeADPasswordWithoutGKPage : CredentialPage
    {
        private PasswordTextControl newPasswordControl;
        private PasswordTextControl confirmPasswordControl;
        /// <summary>
        /// Copied into the base timeout in the constructor and also printed in the on-screen
        /// notice, so both show the same 120.
        /// </summary>
        private readonly int TimeoutSeconds = 120;

        public ChangeADPasswordWithoutGKPage(IGKCPContext context) : base(context)
        {
            // Later steps build on this credential: GetControls reads its domain and user name,
            // and OnLoginResult rebuilds it with the new password.
            if (Context.WindowsLoginCredential == null)
            {
                CPLogHelper.Error("Windows login credential cannot be null for ChangeADPasswordWithoutGKPage.");
                GoToHomePage();
            }

            // Hands the page's limit to the inherited _timeoutSeconds field before OnSelected
            // calls StartTimeout.
            _timeoutSeconds = TimeoutSeconds;
        }

        public override IEnumerable<CredentialControl> GetControls()
        {
            // Recreated on each call and kept in fields so that OnLogin reads the same instances
            // the user typed into.
            newPasswordControl = new PasswordTextControl(this, "", "NEW PASSWORD", true);
            confirmPasswordControl = new PasswordTextControl(this, "", "CONFIRM PASSWORD", false);

            var windowsUserName = Context.WindowsLoginCredential.Domain + @"\" + Context.WindowsLoginCredential.UserName;

            // The list order is the on-screen order; the submit button is tied to the confirm
            // field, the last input.
            return new List<CredentialControl>
            {
                IconControl,
                TitleControl,
                new SmallTextControl(this, "CHANGE PASSWORD"),
                new SmallTextControl(this, windowsUserName),
                newPasswordControl,
                confirmPasswordControl,
                new SmallTextControl(this, $"You have {TimeoutSeconds} seconds to change your password."),
                HomeControl,
                new SubmitButtonControl(this, confirmPasswordControl),
            };
        }

        public override void OnSelected()
        {
            base.OnSelected();
            // The countdown starts only when the page is selected, not when it is constructed.
            StartTimeout();
        }

        public override LoginPages GetPageInfo()
        {
            return LoginPages.CHANGE_AD_PASSWORD;
        }

        public override StatusInfo OnLoginResult(LoginResult result)
        {
            // Only SUCCESS is handled here; every other result goes to the base handler.
            if (result == LoginResult.SUCCESS)
            {
                CPLogHelper.Info("Password changed successfully; proceeding to automatic login.");

                // The new password comes from Context.UpdatedPassword, written by OnLogin; without
                // it there is nothing to sign in with.
                if (Context.WindowsLoginCredential != null && !string.IsNullOrEmpty(Context.UpdatedPassword))
                {
                    // NetworkCredential takes user name, password and domain in that order; user
                    // and domain are kept and only the password is replaced.
                    Context.WindowsLoginCredential = new System.Net.NetworkCredential(Context.WindowsLoginCredential.UserName, Context.UpdatedPassword, Context.WindowsLoginCredential.Domain);
                    ChangePage(new AttemptToLoginPage(Context));

                    // No icon and empty text, so no status is shown while the next page takes
                    // over.
                    return new StatusInfo()
                    {
                        Icon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_NONE,
                        Text = string.Empty
                    };
                }
                else
                {
                    CPLogHelper.Error("Windows login credential or updated password is null after password change.");
                    GoToHomePage();
                    // The change itself went through, so the text says so even with an error icon;
                    // the user must sign in again from the home page.
                    return new StatusInfo()
                    {
                        Icon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR,
                        Text = "Successfully updated the password. Redirecting to home page to login.",
                    };
                }
            }

            return base.OnLoginResult(result);
        }

        public override LoginStructure OnLogin()
        {
            CPLogHelper.Info();

            // Both fields must be non-empty before they are compared; null and empty are treated
            // alike.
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

            // C# string inequality is ordinal and case-sensitive, so "Abc" and "abc" count as
            // different.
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

            // Kept in the context so OnLoginResult can build the new credential after a successful
            // change.
            Context.UpdatedPassword = newPasswordControl.Text;

            // Carries the unchanged context credential together with the new password; no
            // StatusInfo is set on this path.
            return new LoginStructure()
            {
                Credential = Context.WindowsLoginCredential,
                UpdatedPassword = Context.UpdatedPassword,
            };
        }
    }
}
