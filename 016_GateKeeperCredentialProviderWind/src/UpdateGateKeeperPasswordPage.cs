/*
 * Asks for a new Windows password for the credential already chosen on the shared context, logs on
 * with it, and saves it to the server only after Windows reports success. For ordinary credentials
 * the user may also edit the username and domain. For kiosk credentials only the password can be
 * changed, and the stored username and domain are kept. OnLogin replaces the context's chosen
 * credential and sets ChangedCredential, and OnLoginResult later sends the update and clears that
 * flag. The two methods share this state through the context and must run in that order. The
 * 120-second timeout starts when the page is selected.
 */
using CredProvider.NET.Interop2;
using GateKeeper.Common;
using GateKeeper.CredentialProviderCommon.Windows.Enums;
using GateKeeper.CredentialProviderCommon.Windows.Helpers;
using GateKeeper.CredentialProviderCommon.Windows.Models;
using GateKeeper.DataService.Windows;
using System.Collections.Generic;
using System.Net;
using System.Runtime.InteropServices;

namespace GateKeeper.CredentialProvider.Windows
{
    [ClassInterface(ClassInterfaceType.None)]
    public sealed class UpdateGateKeeperPasswordPage : CredentialPage
    {
        /// <summary>
        /// Set in GetControls and read in OnLogin; the username and domain boxes matter only for
        /// non-kiosk credentials.
        /// </summary>
        private PasswordTextControl passwordControl;
        private EditTextControl domainControl;
        private EditTextControl usernameControl;
        private readonly int TimeoutSeconds = 120;

        public UpdateGateKeeperPasswordPage(IGKCPContext context)
            : base(context)
        {
            // Sets the timeout
            _timeoutSeconds = TimeoutSeconds;
        }

        public override IEnumerable<CredentialControl> GetControls()
        {
            passwordControl = new PasswordTextControl(this, "", "WINDOWS PASSWORD", true);
            // Both edit boxes start with the stored username and domain, so a field left unchanged
            // submits the stored value. They are built even for kiosk credentials, which never
            // show them.
            usernameControl = new EditTextControl(this, Context.ChosenCredential.Credential.UserName, "USERNAME", true);
            domainControl = new EditTextControl(this, Context.ChosenCredential.Credential.Domain, "DOMAIN", true);

            // Sets who the credential will be updated for
            var user = Context.ChosenCredential.Credential.Domain + "\\" + Context.ChosenCredential.Credential.UserName;

            // Kiosk tiles show only the password box. The non-kiosk list adds the username and
            // domain boxes above it.
            if (!Context.ChosenCredential.IsKiosk)
            {
                return new List<CredentialControl>
                {
                    IconControl,
                    TitleControl,
                    new SmallTextControl(this, "UPDATE CREDENTIAL"),
                    new SmallTextControl(this, user),
                    usernameControl,
                    domainControl,
                    passwordControl,
                    new SmallTextControl(this, "You have " + TimeoutSeconds + " seconds to update your password."),
                    HomeControl,
                    new SubmitButtonControl(this, passwordControl),
                };
            }

            return new List<CredentialControl>
            {
                IconControl,
                TitleControl,
                new SmallTextControl(this, "UPDATE KIOSK CREDENTIAL"),
                new SmallTextControl(this, user),
                passwordControl,
                new SmallTextControl(this, "You have " + TimeoutSeconds + " seconds to update your password."),
                HomeControl,
                new SubmitButtonControl(this, passwordControl)
            };

        }

        public override void OnSelected()
        {
            base.OnSelected();
            StartTimeout();
        }

        public override LoginPages GetPageInfo()
        {
            return LoginPages.UpdateGateKeeperPasswordPage;
        }

        public override StatusInfo OnLoginResult(LoginResult result)
        {
            CPLogHelper.Info($"{result}::CredentialChanged::{Context.ChangedCredential}");
            // The API is called only when OnLogin marked the credential as changed and Windows
            // accepted it. The flag is then reset, so a later result does not send the same update
            // again.
            if (Context.ChangedCredential && result == LoginResult.Success)
            {
                CPLogHelper.Info($"Updating credential {Context.ChosenCredential.DisplayName}::{Context.ChosenCredential.Credential.UserName}");
                // The API result is discarded. The status returned comes from the base
                // OnLoginResult.
                _ = AsyncHelper.RunSync(() => UpdateCredential(Context.ChosenCredential.CredentialID, Context.ChosenCredential.Credential));
                Context.ChangedCredential = false;
            }

            return base.OnLoginResult(result);
        }

        public override LoginStructure OnLogin()
        {
            CPLogHelper.Info("");
            // A kiosk credential only needs a password, since its username and domain cannot be
            // edited. A non-kiosk credential needs all three fields.
            if (Context.ChosenCredential.IsKiosk)
            {
                if (string.IsNullOrEmpty(passwordControl.Text))
                {
                    return new LoginStructure
                    {
                        StatusInfo = new StatusInfo
                        {
                            Icon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR,
                            Text = "Password cannot be empty"
                        }
                    };
                }
            }
            else
            {
                if (string.IsNullOrEmpty(usernameControl.Text) || string.IsNullOrEmpty(domainControl.Text) || string.IsNullOrEmpty(passwordControl.Text))
                { 
                    return new LoginStructure 
                    {
                        StatusInfo = new StatusInfo 
                        {
                            Icon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR, 
                            Text = "Username, domain and password cannot be empty"
                        } 
                    }; 
                }
            }
            // For example, a kiosk credential stored as DOM\kiosk keeps DOM and kiosk with the
            // newly typed password. A non-kiosk credential uses whatever the two edit boxes hold.
            var username = Context.ChosenCredential.IsKiosk ? Context.ChosenCredential.Credential.UserName : usernameControl.Text;
            var domain = Context.ChosenCredential.IsKiosk ? Context.ChosenCredential.Credential.Domain : domainControl.Text;

            var credential = new NetworkCredential(username, passwordControl.Text, domain);
            // The chosen credential is replaced here, but it is sent to the API only in
            // OnLoginResult, when ChangedCredential is set and the logon succeeded.
            Context.ChosenCredential.Credential = credential;
            Context.ChangedCredential = true;

            // The result carries both the new credential and the changed flag, while the flag on
            // the context stays set for OnLoginResult.
            return new LoginStructure
            {
                Credential = Context.ChosenCredential.Credential,
                ChangedCredential = Context.ChangedCredential,
            };
        }
    }
}
