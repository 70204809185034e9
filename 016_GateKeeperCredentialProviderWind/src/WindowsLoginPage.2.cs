/*
 * Plain Windows login with domain, username and password fields. The domain starts filled with the
 * machine's domain name, or with its computer name when it has no domain. On submit all three
 * fields must be non-empty, and they are returned as a NetworkCredential for the login itself.
 * When the result is an invalid credential, the password field is cleared and a specific error is
 * shown; other results are passed to the base class. This page is opened after an admin access
 * password or recovery code has been accepted.
 */
using CredProvider.NET;
using CredProvider.NET.Interop2;
using Serilog;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;

namespace GateKeeper.CredentialProvider.Windows
{
    /// <summary>
    /// Implements logic for the GateKeeper Windows Login Page
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    public sealed class WindowsLoginPage : CredentialPage
    {
        #region UI Controls
        private EditTextControl usernameControl;
        private EditTextControl domainControl;
        private PasswordTextControl passwordControl;
        #endregion

        
        public WindowsLoginPage(GKCP provider) : base(provider) { }

        public override System.Collections.Generic.IEnumerable<CredentialControl> GetControls()
        {
            // Focus starts on the username (the only control created with true), not on the domain
            // that is already filled in.
            domainControl = new EditTextControl(this, Domain, "Domain", false);
            usernameControl = new EditTextControl(this, "", "Username", true);
            passwordControl = new PasswordTextControl(this, "", "Password", false);
            var goBackToHomePageCommandLink = new CommandLinkControl(this, "Home");
            goBackToHomePageCommandLink.Clicked += (e, m) => GoToHomePage();
            return new List<CredentialControl> { IconControl,TitleControl, new SmallTextControl(this, "WINDOWS LOGIN"), domainControl, usernameControl, passwordControl, goBackToHomePageCommandLink, new SubmitButtonControl(this, passwordControl) };
        }



        public override LoginPages GetPageInfo()
        {
            return LoginPages.WINDOWS_LOGIN_PAGE;
        }


        public override LoginStructure OnLogin()
        {
            Log.Information(LogMethodCall.MethodCall());
            // Any empty field gives one combined error, without saying which field is missing.
            if (!string.IsNullOrEmpty(usernameControl.Text) && !string.IsNullOrEmpty(passwordControl.Text) && !string.IsNullOrEmpty(domainControl.Text))
            {
                NetworkCredential credential = new NetworkCredential(usernameControl.Text, passwordControl.Text, domainControl.Text);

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
                        Text = "Invalid username, domain or password"
                    }
                };
            }
        }



        public override StatusInfo OnLoginResult(LoginResult result)
        {
            // Only a rejected credential clears the password. The username and domain are kept so
            // the user can retry just the password.
            if (result == LoginResult.InvalidCredential)
            {
                passwordControl.Text = string.Empty;
                return new StatusInfo()
                {
                    Icon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR,
                    Text = "Username and/or password are incorrect."
                };


            }
            return base.OnLoginResult(result);
        }



        /// <summary>
        /// Read each time GetControls runs. A machine that is not joined to a domain has an empty
        /// DomainName, so its own name is used, which is the domain form for a local account.
        /// </summary>
        private string Domain
        {
            get
            {
                var domain = IPGlobalProperties.GetIPGlobalProperties().DomainName;
                if (string.IsNullOrEmpty(domain))
                {
                    domain = System.Environment.MachineName;
                }

                return domain;
            }

        }
    }
}
