/*
 * First step of one-time-passcode login outside the credential prompt. The user types an email
 * address, which is looked up remotely. The user record that comes back is handed to a new
 * OTPPage, which asks for the code and uses that record's ID. A status line shows the provider's
 * StatusText when the controls are built and again on each OnAdvise. The email field is cleared on
 * deselect so an old address is not left behind. Empty input is rejected before any call.
 */
using GateKeeper.Common;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using CredProvider.NET;
using CredProvider.NET.Interop2;
using Serilog;
using GateKeeper.DataService.Windows;

namespace GateKeeper.CredentialProvider.Windows
{
    /// <summary>
    /// Implements logic for the GateKey Email input page.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    public sealed class EmailPage : CredentialPage
    {
        #region UI Controls
        /// <summary>
        /// Rebuilt in GetControls and cleared in OnDeselected.
        /// </summary>
        private EditTextControl emailControl;
        private SmallTextControl statusTextControl;
        #endregion
        public EmailPage(GKCP provider) : base(provider) { }

     
        public override IEnumerable<CredentialControl> GetControls()
        {
            emailControl = new EditTextControl(this, "", "EMAIL ADDRESS", true);
            var goBackLoginOptions = new CommandLinkControl(this, "Sign-in options");
            goBackLoginOptions.Clicked += (e, m) => ChangePage(new LoginOptionsPage(Provider));
            // Holds only the value at build time; OnAdvise copies StatusText again so any later
            // value is shown.
            statusTextControl = new SmallTextControl(this, Provider.StatusText);
            return new List<CredentialControl> { IconControl, TitleControl, new SmallTextControl(this, "ONE-TIME-PASSCODE LOGIN"), emailControl, statusTextControl, goBackLoginOptions, new SubmitButtonControl(this, emailControl) };
        }

        /// <summary>
        /// This is triggered after the Provider calls OnAdvise. OnAdvise is called after this credential is registered
        /// with the provider.
        /// </summary>
        public override void OnAdvise()
        {
            statusTextControl.Text = Provider.StatusText;
            base.OnAdvise();
        }

        public override LoginPages GetPageInfo()
        {
            return LoginPages.OTP_EMAIL_PAGE;
        }

        public override void OnDeselected()
        {
            // Clearing here means a user who comes back to this tile starts with an empty address.
            emailControl.Text = string.Empty;
            base.OnDeselected();
        }


        public override LoginStructure OnLogin()
        {
            Log.Information(LogMethodCall.MethodCall());
            if (string.IsNullOrEmpty(emailControl.Text))
            {
                return new LoginStructure() { StatusInfo = new StatusInfo() { Icon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR, Text = "Email address is required." } };
            }
            // Blocks until the lookup finishes. response.Data is the record whose ID OTPPage later
            // sends with the passcode.
            var response = APICalls.CPFindUserByEmail(emailControl.Text, Provider.SessionId).Result;
            // Only the call's Succeeded flag is checked, and every failure is reported to the user
            // as user not found.
            if (response.Succeeded)
            {
                return new LoginStructure()
                {
                    NextPage = new OTPPage(Provider,response.Data )
                };
            }
            else
            {
                return new LoginStructure()
                {
                    StatusInfo = new StatusInfo()
                    {
                        Icon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR,
                        Text = "User not found"
                    }
                };


            }

        }
    }
}
