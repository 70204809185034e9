/*
 * Shows a masked admin access password field and, on submit, checks the value with a remote
 * validation call. If the password is accepted, the user moves to the page that asks for a Windows
 * username, domain and password. An empty field is rejected locally without any call. A failed
 * call or a rejected password keeps the user on this page with an error status. The sign-in
 * options link goes back to the list of methods.
 */
using CredProvider.NET;
using CredProvider.NET.Interop2;
using GateKeeper.Common;
using GateKeeper.DataService.Windows;
using Serilog;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace GateKeeper.CredentialProvider.Windows
{
    /// <summary>
    /// Implements logic for the GateKeeper admin access Page
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    public sealed class AdminAccessPage : CredentialPage
    {
        #region UI Controls
        /// <summary>
        /// Created anew in GetControls and read in OnLogin, so GetControls must have run before a
        /// submit reaches OnLogin.
        /// </summary>
        private PasswordTextControl adminAccessControl;
        #endregion


        public AdminAccessPage(GKCP provider) : base(provider) { }

        public override System.Collections.Generic.IEnumerable<CredentialControl> GetControls()
        {
            adminAccessControl = new PasswordTextControl(this, "", "ADMIN ACCESS PASSWORD", true);
            var goBackToLoginOptionsCommandLink = new CommandLinkControl(this, "Sign-in options");
            goBackToLoginOptionsCommandLink.Clicked += (e, m) => ChangePage(new LoginOptionsPage(Provider));
            // The submit button is tied to the password field, so submitting from that field
            // triggers OnLogin.
            return new List<CredentialControl> { IconControl, TitleControl, new SmallTextControl(this, "ADMIN ACCESS LOGIN"), adminAccessControl, goBackToLoginOptionsCommandLink, new SubmitButtonControl(this, adminAccessControl) };
        }



        public override LoginPages GetPageInfo()
        {
            return LoginPages.ADMIN_ACCESS_PAGE;
        }


        public override LoginStructure OnLogin()
        {
            Log.Information(LogMethodCall.MethodCall());
            if (string.IsNullOrEmpty(adminAccessControl.Text))
            {
                return new LoginStructure()
                {
                    StatusInfo = new StatusInfo()
                    {
                        Icon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR,
                        Text = "Admin Access Password is Required"
                    }
                };
            }
            // Waits on the asynchronous call with .Result until the service answers. CredUI tells
            // the service whether the page runs in the credential prompt scenario rather than
            // logon or unlock.
            var response = APICalls.CPValidateAdminAccess(new CPAdminOrRecoveryCodeAccessDto
            {
                CredUI = this.Usage == _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CREDUI,
                Password = adminAccessControl.Text
            }, Provider.SessionId).Result;

            // Both the call's own result and the service's verdict must be true. Success only
            // opens the Windows login page; no Windows credential is produced here.
            if (response.Succeeded && response.Data.Success)
            {
                return new LoginStructure()
                {
                    NextPage = new WindowsLoginPage(Provider)
                };
            }
            else
            {
                return new LoginStructure()
                {
                    StatusInfo = new StatusInfo()
                    {
                        Icon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR,
                        Text = "Admin Access Password is incorrect"
                    }
                };

            }
        }
    }
}
