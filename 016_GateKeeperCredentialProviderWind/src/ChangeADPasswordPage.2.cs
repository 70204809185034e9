/*
 * Lets the user set a new password for the chosen domain account. OnLogin checks the two password
 * fields, stores the new value on the provider and submits it along with the current credential.
 * When the result is Success, OnLoginResult builds a replacement credential from the stored
 * password, saves it through UpdateCredential, puts it on the chosen credential, clears the stored
 * password and sends the user home. The provider's UpdatedPassword therefore carries the new
 * password from OnLogin to OnLoginResult.
 */
using CredProvider.NET;
using CredProvider.NET.Interop2;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace GateKeeper.CredentialProvider.Windows
{
    [ClassInterface(ClassInterfaceType.None)]
    public sealed class ChangeADPasswordPage : CredentialPage
    {
        private PasswordTextControl newPasswordControl;
        private PasswordTextControl confirmPasswordControl;

        public ChangeADPasswordPage(GKCP provider) : base(provider)
        {
        }

        public override System.Collections.Generic.IEnumerable<CredentialControl> GetControls()
        {
            // The new-password field takes initial focus and the confirm field does not.
            newPasswordControl = new PasswordTextControl(
                owner: this,
                text: "",
                hint: "NEW PASSWORD",
                focused: true
            );
            confirmPasswordControl = new PasswordTextControl(
                owner: this,
                text: "",
                hint: "CONFIRM PASSWORD",
                focused: false
            );
            // Dereferences ChosenCredential, so a credential must be chosen before the controls
            // are built. Example: domain CORP and user alice give "CORP\alice".
            string DomainUserString = Provider.ChosenCredential.Credential.Domain + "\\" + Provider.ChosenCredential.Credential.UserName;

            CommandLinkControl HomeLink = new CommandLinkControl(this, "Home");
            HomeLink.Clicked += (e, m) => GoToHomePage();

            return new List<CredentialControl>
            {
                IconControl, 
                TitleControl, 
                new SmallTextControl(this,"CHANGE PASSWORD"),
                new SmallTextControl(this,DomainUserString),
                newPasswordControl,
                confirmPasswordControl,
                HomeLink,
                new SubmitButtonControl(this, confirmPasswordControl),
            };

        }


        public override void OnAdvise()
        {
            base.OnAdvise();
        }

        public override LoginPages GetPageInfo()
        {
            return LoginPages.CHANGE_AD_PASSWORD_PAGE;
        }

        public override StatusInfo OnLoginResult(LoginResult result)
        {
            // Any result other than Success is left to the base handler.
            if (result == LoginResult.Success)
            {

                Serilog.Log.Information(LogMethodCall.MethodCall("UpdatingPasssword::" + Provider.ChosenCredential.Credential.Domain + "\\" + Provider.ChosenCredential.Credential.UserName));
                // Reads Provider.UpdatedPassword here, before it is cleared below. Clearing it
                // first would build the credential with a null password.
                var newCredential = new System.Net.NetworkCredential(Provider.ChosenCredential.Credential.UserName, Provider.UpdatedPassword, Provider.ChosenCredential.Credential.Domain);
                // Blocks until the stored credential is updated, then replaces the in-memory
                // credential so later pages use the new password.
                var _ = UpdateCredential(Provider.ChosenCredential.CredentialID, newCredential).Result;
                Provider.ChosenCredential.Credential = newCredential;
                Provider.UpdatedPassword = null;
                GoToHomePage();
                return new StatusInfo
                {
                    Icon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_SUCCESS,
                    Text = "Your password has been changed successfully. You will now be redirected to the login page."
                };

            }
            return base.OnLoginResult(result);
        }

        public override LoginStructure OnLogin()
        {
            Serilog.Log.Information(LogMethodCall.MethodCall(""));
            // The empty check runs before the match check, so two empty fields report the
            // empty-field error and not a mismatch.
            if (string.IsNullOrEmpty(newPasswordControl.Text) || string.IsNullOrEmpty(confirmPasswordControl.Text))
            {
                return new LoginStructure
                {
                    StatusInfo = new StatusInfo
                    {
                        Icon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR,
                        Text = "Current, new and confirm password fields cannot be empty"
                    }
                };
            }
            else if(newPasswordControl.Text != confirmPasswordControl.Text)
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
            else
            {
                // Stored on the provider so OnLoginResult can read it once the result comes back.
                Provider.UpdatedPassword = newPasswordControl.Text;
                return new LoginStructure
                {
                    Credential = Provider.ChosenCredential.Credential,
                    UpdatedPassword = Provider.UpdatedPassword
                };
            }

        }
    }
}
