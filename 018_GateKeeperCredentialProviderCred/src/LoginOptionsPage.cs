using System.Collections.Generic;
using System.Runtime.InteropServices;
using CredProvider.NET.Interop2;
using GateKeeper.Common;
using GateKeeper.CredentialProviderCommon.Windows;
using GateKeeper.CredentialProviderCommon.Windows.Enums;
using GateKeeper.CredentialProviderCommon.Windows.Helpers;
using GateKeeper.CredentialProviderCommon.Windows.Models;
using GateKeeper.DataService.Windows;

namespace GateKeeper.CredentialProviderCredUI.Windows
{
    /// <summary>
    /// A class that represents the main options page that is shown to the user when they start a log on. This presents
    /// the user with a list of available authentication methods that they may use.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    public sealed class LoginOptionsPage :
        CredentialPage
    {

        #region Constructors/Destuctor Methods.

        /// <summary>
        /// Constructor that takes the credential provider context.
        /// </summary>
        /// <param name="context">The credential provider context.</param>
        public LoginOptionsPage(IGKCPContext context) : base(context)
        {

        }

        #endregion

        #region CredentialPage Implementation.

        /// <summary>
        /// Overridden. See <see cref="CredentialPage.GetControls"/> for documentation.
        /// </summary>
        /// <returns>See <see cref="CredentialPage.GetControls"/> for documentation.</returns>
        public override IEnumerable<CredentialControl> GetControls()
        {
            CommandLinkControl userAuth = new CommandLinkControl(this, "GateKeeper Login");
            CommandLinkControl smartCardAuth = new CommandLinkControl(this, "Smartcard Login");
            CommandLinkControl otpAuth = new CommandLinkControl(this, "One-Time-Passcode Login");
            CommandLinkControl recoveryCodeAuth = new CommandLinkControl(this, "Recovery Code Login");
            CommandLinkControl adminAccessAuth = new CommandLinkControl(this, "Admin Access Login");

            // Each click builds a new page from this page's Context, so no page instance is reused
            // between clicks.
            userAuth.Clicked += (o, e) => {
                ChangePage(new GateKeeperLoginPage(Context));
            };

            smartCardAuth.Clicked += (o, e) => {
                ChangePage(new SmartCardPINPage(Context, null));
            };

            otpAuth.Clicked += (o, e) => {
                ChangePage(new OTPPage(Context, null));
            };

            recoveryCodeAuth.Clicked += (o, e) => {
                ChangePage(new RecoveryCodePage(Context));
            };

            adminAccessAuth.Clicked += (o, e) => {
                ChangePage(new AdminAccessPage(Context));
            };

            // The icon, title and heading always come first; the options are listed in the order
            // they are added below.
            List<CredentialControl> controls = new List<CredentialControl> { IconControl, TitleControl, new SmallTextControl(this, "CHOOSE LOGIN OPTION")};

            // Device-based options appear only while a user is connected; otherwise only recovery
            // code and admin access are listed.
            if (ClientStatus.UserConnected)
            {
                if (ClientStatus.AuthenticatorTypes.HasFlag(AuthenticatorType.User))
                {
                    // A User authenticator is offered only for phone-like devices: mobile,
                    // wearable, virtual mobile or tablet.
                    if (ClientStatus.DeviceType == DeviceType.Mobile || ClientStatus.DeviceType == DeviceType.Wearable || ClientStatus.DeviceType == DeviceType.VirtualMobile || ClientStatus.DeviceType == DeviceType.Tablet)
                        controls.Add(userAuth);
                }

                // Smart card needs both the authenticator flag and a client computer as the device
                // type.
                if (ClientStatus.AuthenticatorTypes.HasFlag(AuthenticatorType.Smartcard) && ClientStatus.DeviceType == DeviceType.ClientComputer)
                {
                    controls.Add(smartCardAuth);
                }

                // One-time passcode needs both the authenticator flag and IsOtp to be true.
                if (ClientStatus.AuthenticatorTypes.HasFlag(AuthenticatorType.Otp) && ClientStatus.IsOtp)
                {
                    controls.Add(otpAuth);
                }
            }

            // Added in every case, so the page always offers at least these two choices.
            controls.Add(recoveryCodeAuth);
            controls.Add(adminAccessAuth);

            return controls;
        }

        /// <summary>
        /// Returns a LoginStructure that carries no credential, only a status asking the user to choose a login method.
        /// </summary>
        /// <returns>A LoginStructure holding a success status with advice for the user.</returns>
        public override LoginStructure OnLogin()
        {
            // Submitting from this page never yields a credential, only a success status that
            // prompts the user to pick a method.
            return new LoginStructure()
            {
                StatusInfo = new StatusInfo
                {
                    Icon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_SUCCESS,
                    Text = "Choose a login method"
                }
            };
        }

        /// <summary>
        /// Overridden. See <see cref="CredentialPage.GetPageInfo"/> for documentation.
        /// </summary>
        /// <returns>See <see cref="CredentialPage.GetPageInfo"/> for documentation.</returns>
        public override LoginPages GetPageInfo()
        {
            return LoginPages.Options;
        }

        #endregion
    }
}
