using CredProvider.NET.Interop2;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security;

using GateKeeper.CredentialProviderCommon.Windows.Enums;
using GateKeeper.CredentialProviderCommon.Windows.CPHelpers;
namespace GateKeeper.CredentialProvider.Remote
{
    [ClassInterface(ClassInterfaceType.None)]
    public sealed class ChangePasswordPage : CredentialPage
    {
        public ChangePasswordPage(GKCP provider) : base(provider)
        {
        }

        PasswordTextControl newPasswordControl;
        PasswordTextControl confirmPasswordControl;
        public override IEnumerable<CredentialControl> GetControls()
        {
            newPasswordControl = new PasswordTextControl(this, "", "NEW PASSWORD", true);
            confirmPasswordControl = new PasswordTextControl(this, "", "CONFIRM PASSWORD", true);

            // Formatted as Domain\UserName; for example, domain D and user U give "D\U".
            var username = Provider.ChosenCredential.Credential.Domain + "\\" + Provider.ChosenCredential.Credential.UserName;
            var home = new CommandLinkControl(this, "Home");
            home.Clicked += (e, m) =>
            {
                GoToHomePage();
            };

            return new List<CredentialControl>
            {
                IconControl,
                TitleControl,
                new SmallTextControl(this, "CHANGE PASSWORD"),
                new SmallTextControl(this, username),
                newPasswordControl,
                confirmPasswordControl,
                home,
                new SubmitButtonControl(this, confirmPasswordControl),
            };
        }

        public override LoginPages GetPageInfo()
        {
            return LoginPages.CHANGE_PASSWORD_PAGE;
        }

        public override LoginStructure OnLogin()
        {
            Serilog.Log.Information(LogMethodCall.MethodCall(""));

            // The empty check runs before the match check, so two blank fields report emptiness
            // rather than passing as a match.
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

            // The strings are compared ordinally with !=, so entries that differ only in letter
            // case are rejected.
            if (newPasswordControl.Text != confirmPasswordControl.Text)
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

                // Stored on the provider first, and the returned structure then reads it back from
                // there, so both carry the same value.
                Provider.UpdatedPassword = newPasswordControl.Text;

            // No StatusInfo is set here: a credential plus UpdatedPassword is the success result.
            return new LoginStructure
            {
                Credential = Provider.ChosenCredential.Credential,
                UpdatedPassword = Provider.UpdatedPassword
            };
        }
    }
}
