/*
 * Handles the recovery code path. A masked field is checked by a remote call and, when the code is
 * accepted, leads to the Windows username, domain and password page. It follows the admin access
 * page and uses the same request type; only the service call and the messages differ. Empty input
 * fails locally. A failed call or a rejected code keeps the user here with an error.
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
    /// Implements logic for the GateKeeper recovery code Page
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    public sealed class RecoveryCodePage : CredentialPage
    {
        #region UI Controls
        /// <summary>
        /// Created in GetControls and read in OnLogin, so a submit needs the controls to have been
        /// built first.
        /// </summary>
        private PasswordTextControl recoveryCodeControl;
        #endregion


        public RecoveryCodePage(GKCP provider) : base(provider) { }

        public override System.Collections.Generic.IEnumerable<CredentialControl> GetControls()
        {
            recoveryCodeControl = new PasswordTextControl(this, "", "RECOVERY CODE", true);
            var goBackToLoginOptionsCommandLink = new CommandLinkControl(this, "Sign-in options");
            goBackToLoginOptionsCommandLink.Clicked += (e, m) => ChangePage(new LoginOptionsPage(Provider));
            return new List<CredentialControl> { IconControl, TitleControl, new SmallTextControl(this, "RECOVERY CODE LOGIN"), recoveryCodeControl, goBackToLoginOptionsCommandLink, new SubmitButtonControl(this, recoveryCodeControl) };
        }



        public override LoginPages GetPageInfo()
        {
            return LoginPages.RECOVERY_CODE_PAGE;
        }


        public override LoginStructure OnLogin()
        {
            Log.Information(LogMethodCall.MethodCall());
            // The call is made only for a non-empty code; the else branch below handles empty
            // input.
            if (!string.IsNullOrEmpty(recoveryCodeControl.Text))
            {


                // Blocks on the asynchronous call with .Result. CredUI is true only in the
                // credential prompt scenario.
                var response = APICalls.CPValidateRecoveryCode(new CPAdminOrRecoveryCodeAccessDto
                {
                    CredUI = this.Usage == _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CREDUI,
                    Password = recoveryCodeControl.Text
                }, Provider.SessionId).Result;

                // Both the call result and the service's Success flag must be true. Acceptance
                // opens a plain Windows login page instead of returning a credential.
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
                            Text = "Recovery code is incorrect"
                        }
                    };

                }
            }
            else
            {
                return new LoginStructure()
                {
                    StatusInfo = new StatusInfo()
                    {
                        Icon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR,
                        Text = "Recovery code is required"
                    }
                };
            }
        }
    }
}
