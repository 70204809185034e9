/*
 * Lets the user correct the stored user name, domain and password of the provider's chosen
 * credential after a logon is rejected. GetControls prefills the edit boxes from
 * Provider.ChosenCredential, so that must be set before the page is built. The three controls are
 * kept in fields because GetControls runs during the base constructor. On submit, OnLogin saves
 * the new values through UpdateCredential and, only when both the call and its response succeed,
 * replaces the chosen credential and returns it for GetSerialization to log on with.
 */
using CredProvider.NET.Interop2;
using GateKeeper.Common;
using Serilog;
using System;
using System.Collections.Generic;
using System.Net;
using System.Runtime.InteropServices;

using GateKeeper.CredentialProviderCommon.Windows.Enums;
using GateKeeper.CredentialProviderCommon.Windows.CPHelpers;
namespace GateKeeper.CredentialProvider.Remote
{
    [ClassInterface(ClassInterfaceType.None)]
    public sealed class UpdatePasswordPage : CredentialPage
    {
        /// <summary>
        /// Assigned in GetControls, which the base constructor calls, and read by OnLogin.
        /// </summary>
        PasswordTextControl passwordControl;
        EditTextControl usernameControl;
        EditTextControl domainControl;

        public UpdatePasswordPage(GKCP provider) : base(provider)
        {
        }

        public override IEnumerable<CredentialControl> GetControls()
        {
            passwordControl = new PasswordTextControl(this, "", "WINDOWS PASSWORD", true);
            usernameControl = new EditTextControl(this, Provider.ChosenCredential.Credential.UserName, "USERNAME", true);
            domainControl = new EditTextControl(this, Provider.ChosenCredential.Credential.Domain, "DOMAIN", true);
            var homeButton = new CommandLinkControl(this, "Home");
            homeButton.Clicked += (object sender, EventArgs e) =>
            {
                GoToHomePage();
            };
            var allPortions = Provider.ChosenCredential.Credential.Domain + "\\" + Provider.ChosenCredential.Credential.UserName;
            // List order sets the field IDs: username 4, domain 5, password 6, and the submit
            // button at 8 sits next to the password box.
            return new List<CredentialControl>
            {
                IconControl,
                TitleControl,
                new SmallTextControl(this, "UPDATE CREDENTIAL"),
                new SmallTextControl(this, allPortions),
                usernameControl,
                domainControl,
                passwordControl,
                homeButton,
                new SubmitButtonControl(this, passwordControl)
            };
        }

        public override LoginPages GetPageInfo()
        {
            return LoginPages.UPDATE_PASSWORD_PAGE;
        }

        public override LoginStructure OnLogin()
        {
            Log.Information(LogMethodCall.MethodCall(""));
            // All three fields are required; if one is empty, only StatusInfo is returned, so
            // GetSerialization finishes without a credential and shows the message.
            if (string.IsNullOrEmpty(usernameControl.Text) || string.IsNullOrEmpty(domainControl.Text) || string.IsNullOrEmpty(passwordControl.Text))
            {
                return new LoginStructure { StatusInfo = new StatusInfo { Icon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR, Text = "Username, domain and password cannot be empty" } };
            }
            else
            {
                var credential = new NetworkCredential(usernameControl.Text, passwordControl.Text, domainControl.Text);
                // Blocks until the update completes.
                var updateResult = UpdateCredential(Provider.ChosenCredential.CredentialID, credential).Result;
                if (updateResult.Succeeded && updateResult.Data.Success)
                {
                    Provider.ChosenCredential.Credential = credential;
                    // No UpdatedPassword is set, so GetSerialization packs this credential as an
                    // ordinary logon or an unlock.
                    return new LoginStructure { Credential = Provider.ChosenCredential.Credential };
                }
                else
                {
                    return new LoginStructure { StatusInfo = new StatusInfo { Icon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR, Text = "Failed to update credential" } };
                }
            }
        }
    }
}
