/*
 * Asks the user to re-enter the Windows password for the chosen credential, then logs on with the
 * stored username and domain plus the typed password. OnLogin keeps the typed password on the
 * shared context as VerifyPassword. When OnLoginResult receives LoginResult.LogonUi or
 * LoginResult.CredUi, it compares VerifyPassword with the stored password. If they differ, it
 * updates the stored credential locally and on the server, then clears VerifyPassword. The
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
    public sealed class VerifyPasswordPage : CredentialPage
    {
        private PasswordTextControl passwordControl;
        private readonly int TimeoutSeconds = 120;

        public VerifyPasswordPage(IGKCPContext context)
            : base(context)
        {
            // Sets the timeout
            _timeoutSeconds = TimeoutSeconds;
        }

        public override IEnumerable<CredentialControl> GetControls()
        {
            passwordControl = new PasswordTextControl(owner: this, text: "", hint: "WINDOWS PASSWORD", true);

            // Sets who the credential will be updated for
            var user = Context.ChosenCredential.Credential.Domain + "\\" + Context.ChosenCredential.Credential.UserName;

            // The user line shows whose password is being checked, as the stored domain and
            // username joined by a backslash.
            return new List<CredentialControl>
            {
                IconControl,
                TitleControl,
                new SmallTextControl(this, "ENTER YOUR PASSWORD"),
                new SmallTextControl(this, user),
                passwordControl,
                new SmallTextControl(this, "You have " + TimeoutSeconds + " seconds to verify your password."),
                HomeControl,
                new SubmitButtonControl(this, passwordControl),
            };
        }

        public override void OnSelected()
        {
            base.OnSelected();
            StartTimeout();
        }

        public override LoginPages GetPageInfo()
        {
            return LoginPages.VerifyPasswordPage;
        }

        public override StatusInfo OnLoginResult(LoginResult result)
        {
            if (result == LoginResult.LogonUi || result == LoginResult.CredUi)
            {
                // For example, stored "old" and typed "new" trigger an update. Typed "old", or an
                // empty VerifyPassword, changes nothing and leaves VerifyPassword as it was.
                if (!string.IsNullOrEmpty(Context.VerifyPassword) && Context.VerifyPassword != Context.ChosenCredential.Credential.Password)
                {
                    CPLogHelper.Info($"{result}::VerifyPassword was different. Updating user.");

                    // store to api and to list
                    Context.ChosenCredential.Credential.Password = Context.VerifyPassword;
                    // A new NetworkCredential is built for the API from the stored username and
                    // domain plus the verified password.
                    var newCredential = new NetworkCredential(Context.ChosenCredential.Credential.UserName, Context.VerifyPassword, Context.ChosenCredential.Credential.Domain);
                    AsyncHelper.RunSync(() => UpdateCredential(Context.ChosenCredential.CredentialID, newCredential));
                    // Cleared so that a later result does not send the same update again.
                    Context.VerifyPassword = null;
                }
            }
            return base.OnLoginResult(result);
        }

        public override LoginStructure OnLogin()
        {
            CPLogHelper.Info("");
            // An empty password is rejected here. A non-empty one goes to Windows as it is, with
            // no server call on this path.
            if (!string.IsNullOrEmpty(passwordControl.Text))
            {

                // Saved before the logon attempt so that OnLoginResult can compare it with the
                // stored password afterwards.
                Context.VerifyPassword = passwordControl.Text;
                // create wincred with stored username and user entered password
                var creds = new NetworkCredential(Context.ChosenCredential.Credential.UserName, passwordControl.Text, Context.ChosenCredential.Credential.Domain);

                return new LoginStructure
                {
                    Credential = creds
                };
            }
            else
            {
                return new LoginStructure
                {
                    StatusInfo = new StatusInfo
                    {
                        Icon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR,
                        Text = "Password is Required"
                    }
                };
            }
        }
    }
}
