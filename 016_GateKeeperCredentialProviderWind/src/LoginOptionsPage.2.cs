/*
 * Builds the menu of sign-in methods and opens the page for whichever link is clicked. The links
 * shown depend on the usage scenario and on the provider's ClientStatus. In the credential prompt,
 * methods are offered only for a connected user and only when they match that user's device type.
 * In other scenarios the authenticator flags alone decide, and the recovery code link is offered
 * only there, as is self registration when it is enabled. Submitting this page logs no one in; it
 * only returns a status asking the user to choose.
 */
using CredProvider.NET;
using CredProvider.NET.Interop2;
using GateKeeper.Common;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace GateKeeper.CredentialProvider.Windows
{
    [ClassInterface(ClassInterfaceType.None)]
    public sealed class LoginOptionsPage : CredentialPage
    {
        public LoginOptionsPage(GKCP provider) : base(provider) { }

        public override System.Collections.Generic.IEnumerable<CredentialControl> GetControls()
        {
            var goGateKeeperLoginCommandLink = new CommandLinkControl(this, "GateKeeper Login");
            var goSmartcardPINCommandLink = new CommandLinkControl(this, "Smartcard Login");
            var goOtpLoginCommandLink = new CommandLinkControl(this, "One-Time-Passcode Login");
            var goRecoveryCodeLoginCommandLink = new CommandLinkControl(this, "Recovery Code Login");
            var goAdminAccessLoginCommandLink = new CommandLinkControl(this, "Admin Access Login");
            var goRegistrationCommandLink = new CommandLinkControl(this, "Self Registration");
            goGateKeeperLoginCommandLink.Clicked += (e, m) => ChangePage(new GateKeeperLoginPage(Provider));
            // In the credential prompt the smartcard link goes straight to the PIN page with null
            // as its second argument. In other scenarios it goes to the scan page first.
            goSmartcardPINCommandLink.Clicked += (e, m) => { if (this.Usage == _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CREDUI) ChangePage(new SmartCardPINPage(Provider, null)); else ChangePage(new SmartcardScanPage(Provider)); };
            // In the credential prompt, OTP goes straight to OTPPage with no user record, and
            // OTPPage then sends Guid.Empty as the user ID. In other scenarios the email page
            // looks the user up first.
            goOtpLoginCommandLink.Clicked += (e, m) => { if (this.Usage == _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CREDUI) ChangePage(new OTPPage(Provider, null)); else ChangePage(new EmailPage(Provider)); };
            goRecoveryCodeLoginCommandLink.Clicked += (e, m) => ChangePage(new RecoveryCodePage(Provider));
            goAdminAccessLoginCommandLink.Clicked += (e, m) => ChangePage(new AdminAccessPage(Provider));
            goRegistrationCommandLink.Clicked += (e, m) => LaunchRegistrationUtility();


            // Every variant starts with the icon, title and heading, followed by the method links.
            List<CredentialControl> controlsList = new List<CredentialControl> { this.IconControl, this.TitleControl, new SmallTextControl(this, "CHOOSE LOGIN OPTION") };

            // In the credential prompt, when no user is connected, admin access is the only link
            // added.
            if(this.Usage == _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CREDUI)
            {
                if (Provider.ClientStatus.UserConnected)
                {
                    if (Provider.ClientStatus.AuthenticatorTypes.HasFlag(AuthenticatorType.Device))
                    {
                        // The device link needs both the Device flag and a phone, web or desktop
                        // device type.
                        if (Provider.ClientStatus.DeviceType == DeviceType.Android || Provider.ClientStatus.DeviceType == DeviceType.IOS || Provider.ClientStatus.DeviceType == DeviceType.Web || Provider.ClientStatus.DeviceType == DeviceType.Desktop)
                        {
                            controlsList.Add(goGateKeeperLoginCommandLink);
                        }
                    }

                    if (Provider.ClientStatus.AuthenticatorTypes.HasFlag(AuthenticatorType.Smartcard) && Provider.ClientStatus.DeviceType == DeviceType.CardReader)
                    {
                        controlsList.Add(goSmartcardPINCommandLink);
                    }

                    // OTP is offered only when the device type is none of the five types checked
                    // above. The device, smartcard and OTP tests therefore exclude one another, so
                    // at most one of those three links appears in the prompt.
                    if (Provider.ClientStatus.AuthenticatorTypes.HasFlag(AuthenticatorType.OTP) && Provider.ClientStatus.DeviceType != DeviceType.Android && Provider.ClientStatus.DeviceType != DeviceType.IOS && Provider.ClientStatus.DeviceType != DeviceType.Web && Provider.ClientStatus.DeviceType != DeviceType.Desktop && Provider.ClientStatus.DeviceType != DeviceType.CardReader)
                    {
                        controlsList.Add(goOtpLoginCommandLink);
                    }
                }

                controlsList.Add(goAdminAccessLoginCommandLink);

            }
            else
            {
                // Outside the prompt each flag adds its link on its own, so several methods can be
                // listed at once.
                if (Provider.ClientStatus.AuthenticatorTypes.HasFlag(AuthenticatorType.Device))
                {
                    controlsList.Add(goGateKeeperLoginCommandLink);
                }
                if (Provider.ClientStatus.AuthenticatorTypes.HasFlag(AuthenticatorType.Smartcard))
                {
                    controlsList.Add(goSmartcardPINCommandLink);
                }
                if (Provider.ClientStatus.AuthenticatorTypes.HasFlag(AuthenticatorType.OTP))
                {
                    controlsList.Add(goOtpLoginCommandLink);
                }

                // Recovery code and admin access are always offered outside the prompt.
                controlsList.Add(goRecoveryCodeLoginCommandLink);
                controlsList.Add(goAdminAccessLoginCommandLink);
                if (Provider.ClientStatus.UserRegistrationEnabled)
                {
                    controlsList.Add(goRegistrationCommandLink);
                }
            }

            return controlsList;
        }
        /// <summary>
        /// This page has no submit button of its own; a submit only returns a success status that
        /// tells the user to pick a method.
        /// </summary>
        public override LoginStructure OnLogin()
        {
            return new LoginStructure()
            {
                StatusInfo = new StatusInfo()
                {
                    Icon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_SUCCESS,
                    Text = "Choose a login method"
                }
            };
        }

        public override LoginPages GetPageInfo()
        {
            return LoginPages.LOGIN_OPTIONS_PAGE;
        }
    }
}
