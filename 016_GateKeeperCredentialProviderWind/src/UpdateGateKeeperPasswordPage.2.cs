/*
 * Lets the user store a new Windows password for the credential in Provider.ChosenCredential and
 * then log in with it. Kiosk credentials show only a password field and keep their stored username
 * and domain. Other credentials also show editable username and domain fields filled in from the
 * stored values. On submit, the new NetworkCredential is sent through UpdateCredential. Once the
 * service confirms, it replaces the stored credential and is returned for login. ChosenCredential
 * must be set before GetControls runs, because it is read there.
 */
using CredProvider.NET;
using CredProvider.NET.Interop2;
using GateKeeper.Common;
using Serilog;
using System;
using System.Collections.Generic;
using System.Net;
using System.Runtime.InteropServices;

namespace GateKeeper.CredentialProvider.Windows
{
    /// <summary>
    /// Implements logic for the update GateKeeper password page
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    public sealed class UpdateGateKeeperPasswordPage : CredentialPage
    {
        #region UI Controls
        private PasswordTextControl passwordControl;
        private EditTextControl usernameControl;
        private EditTextControl domainControl;
        #endregion

        public UpdateGateKeeperPasswordPage(GKCP provider) : base(provider) { }

        public override System.Collections.Generic.IEnumerable<CredentialControl> GetControls()
        {
            passwordControl = new PasswordTextControl(this, "", "WINDOWS PASSWORD", true);
            // The username and domain controls are built even for kiosk credentials but are left
            // out of that list, and OnLogin then ignores them.
            usernameControl = new EditTextControl(this, Provider.ChosenCredential.Credential.UserName, "USERNAME", true);
            domainControl = new EditTextControl(this, Provider.ChosenCredential.Credential.Domain, "DOMAIN", true);
            var goBackToHomePageCommandLink = new CommandLinkControl(this, "Home");
            goBackToHomePageCommandLink.Clicked += (e, m) => GoToHomePage();
            string credentialName = $"{Provider.ChosenCredential.Credential.Domain}\\{Provider.ChosenCredential.Credential.UserName}";

            if (Provider.ChosenCredential.IsKiosk)
            {
                return new List<CredentialControl> { IconControl, TitleControl, new SmallTextControl(this, "UPDATE CREDENTIAL"), new SmallTextControl(this, credentialName), passwordControl, goBackToHomePageCommandLink, new SubmitButtonControl(this, passwordControl) };
            }

            return new List<CredentialControl> { IconControl, TitleControl, new SmallTextControl(this, "UPDATE CREDENTIAL"), new SmallTextControl(this, credentialName), usernameControl, domainControl, passwordControl, goBackToHomePageCommandLink, new SubmitButtonControl(this, passwordControl) };
        }

        public override LoginPages GetPageInfo()
        {
            return LoginPages.UPDATE_GATEKEEPER_PASSWORD_PAGE;
        }


        public override LoginStructure OnLogin()
        {
            Log.Information(LogMethodCall.MethodCall());
            // Kiosk credentials need only a password. For other credentials, each of the three
            // fields must be non-empty.
            if (Provider.ChosenCredential.IsKiosk)
            {
                if (String.IsNullOrEmpty(passwordControl.Text))
                {
                    return new LoginStructure()
                    {
                        StatusInfo = new StatusInfo()
                        {
                            Icon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR,
                            Text = "Password cannot be empty"
                        }
                    };
                }
            }
            else
            {
                if (String.IsNullOrEmpty(usernameControl.Text) || String.IsNullOrEmpty(domainControl.Text) || String.IsNullOrEmpty(passwordControl.Text))
                {
                    return new LoginStructure()
                    {
                        StatusInfo = new StatusInfo()
                        {
                            Icon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR,
                            Text = "Username, domain and password cannot be empty"
                        }
                    };
                }
            }
            
            // For kiosk credentials the stored username and domain are used. Otherwise the typed
            // values are used, which may differ from the stored ones.
            string username = Provider.ChosenCredential.IsKiosk? Provider.ChosenCredential.Credential.UserName : usernameControl.Text;
            string domain = Provider.ChosenCredential.IsKiosk? Provider.ChosenCredential.Credential.Domain : domainControl.Text;
            NetworkCredential networkCredential = new NetworkCredential(username, passwordControl.Text, domain);

            

            // Blocks on the asynchronous update. CredentialID picks which stored credential the
            // service changes.
            var response = UpdateCredential(Provider.ChosenCredential.CredentialID, networkCredential).Result;

            if (response.Succeeded && response.Data.Success)
            {
                // The shared ChosenCredential is replaced only after the service confirms, so a
                // failed update leaves the old credential in place for a retry.
                Provider.ChosenCredential.Credential = networkCredential;
                return new LoginStructure()
                {
                    Credential = Provider.ChosenCredential.Credential
                };
            }

            return new LoginStructure()
            {
                StatusInfo = new StatusInfo()
                {
                    Icon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR,
                    Text = "Failed to update credential"
                }
            };

        }
    }
}
