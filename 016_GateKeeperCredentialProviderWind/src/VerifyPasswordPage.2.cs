/*
 * Asks for the Windows password of the credential already chosen on the provider. It returns a
 * login credential built from the stored username and domain plus the typed password. The typed
 * password is also kept on the provider as VerifyPassword. No remote call is made here; the
 * password is tested only when the returned credential is used to log in.
 * Provider.ChosenCredential must be set before GetControls and OnLogin run.
 */
using CredProvider.NET;
using CredProvider.NET.Interop2;
using Serilog;
using System.Collections.Generic;
using System.Net;
using System.Runtime.InteropServices;

namespace GateKeeper.CredentialProvider.Windows
{
    /// <summary>
    /// Implements logic for the GateKeeper Verify password Page
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    public sealed class VerifyPasswordPage : CredentialPage
    {
        #region UI Controls
        private PasswordTextControl passwordControl;
        #endregion


        public VerifyPasswordPage(GKCP provider) : base(provider) { }

        public override System.Collections.Generic.IEnumerable<CredentialControl> GetControls()
        {
            passwordControl = new PasswordTextControl(this, "", "WINDOWS PASSWORD", true);
            var goBackToHomePageCommandLink = new CommandLinkControl(this, "Home");
            goBackToHomePageCommandLink.Clicked += (e, m) => GoToHomePage();
            string credentialName = $"{Provider.ChosenCredential.Credential.Domain}\\{Provider.ChosenCredential.Credential.UserName}";
            return new List<CredentialControl> { IconControl, TitleControl, new SmallTextControl(this, "ENTER YOUR PASSWORD"), new SmallTextControl(this, credentialName), passwordControl , goBackToHomePageCommandLink, new SubmitButtonControl(this, passwordControl) };
        }



        public override LoginPages GetPageInfo()
        {
            return LoginPages.VERIFY_PASSWORD_PAGE;
        }


        public override LoginStructure OnLogin()
        {
            Log.Information(LogMethodCall.MethodCall());
            if (!string.IsNullOrEmpty(passwordControl.Text))
            {

                // Only a non-empty password reaches this line. It is stored before the credential
                // is built.
                Provider.VerifyPassword = passwordControl.Text;
                // Only the password comes from the user; the username and domain are taken
                // unchanged from the chosen credential.
                NetworkCredential credential = new NetworkCredential(Provider.ChosenCredential.Credential.UserName, passwordControl.Text, Provider.ChosenCredential.Credential.Domain);


                return new LoginStructure()
                {
                    Credential = credential
                };
            }
            else
            {
                return new LoginStructure()
                {
                    StatusInfo = new StatusInfo()
                    {
                        Icon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR,
                        Text = "Password is Required"
                    }
                };
            }
        }
    }
}
