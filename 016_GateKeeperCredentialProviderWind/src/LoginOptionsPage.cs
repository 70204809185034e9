/*
 * Shows a menu of login methods as command links. Each link, when clicked, switches to another
 * page or launches the registration utility. Which links appear depends on the usage scenario and
 * on ClientStatus. In the CredUI scenario, method links need a connected user and a matching
 * device type, and admin access is always offered. Otherwise the links are gated by authenticator
 * flags and by whether the session is remote, and recovery code and admin access are always
 * offered. OnLogin authenticates nothing; it returns a success status asking the user to pick a
 * method.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;
using CredProvider.NET.Interop2;
using GateKeeper.CredentialProviderCommon.Windows.Enums;
using GateKeeper.CredentialProviderCommon.Windows.Helpers;
using GateKeeper.CredentialProviderCommon.Windows.Models;

namespace GateKeeper.CredentialProvider.Windows
{
    [ClassInterface(ClassInterfaceType.None)]
    public sealed class LoginOptionsPage : CredentialPage
    {
        public LoginOptionsPage(IGKCPContext context) : base(context)
        {

        }

        public override IEnumerable<CredentialControl> GetControls()
        {
            // All six links are created and wired on every call, but only those added by the
            // checks below are returned.
            CommandLinkControl gateKeeperLoginControl = new CommandLinkControl(this, "GateKeeper Login");
            CommandLinkControl smartcardLoginControl = new CommandLinkControl(this, "Smartcard Login");
            CommandLinkControl emailLoginControl = new CommandLinkControl(this, "One-Time-Passcode Login");
            CommandLinkControl recoveryCodeLoginControl = new CommandLinkControl(this, "Recovery Code Login");
            CommandLinkControl adminAccessLoginControl = new CommandLinkControl(this, "Admin Access Login");
            CommandLinkControl registrationControl = new CommandLinkControl(this, "Self Registration");

            gateKeeperLoginControl.Clicked += (c, e) =>
            {
                ChangePage(new GateKeeperLoginPage(Context));
            };

            smartcardLoginControl.Clicked += (c, e) =>
            {
                // Under CredUI a smart card goes straight to PIN entry; in other scenarios it
                // starts with the scan page.
                if(Usage == _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CREDUI){
                    ChangePage(new SmartCardPINPage(Context));
                }
                else{
                    ChangePage(new SmartcardScanPage(Context));
                }
            };

            emailLoginControl.Clicked += (c, e) =>
            {
                if(Usage == _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CREDUI){
                    // Under CredUI the OTP page opens with null data and skips the email lookup.
                    // Elsewhere the email page runs the lookup first and passes its result on.
                    ChangePage(new OTPPage(Context, null));
                }
                else{
                    ChangePage(new EmailPage(Context));
                }
            };

            recoveryCodeLoginControl.Clicked += (c, e) =>
            {
                ChangePage(new RecoveryCodePage(Context));
            };

            adminAccessLoginControl.Clicked += (c, e) =>
            {
                ChangePage(new AdminAccessPage(Context));
            };

            registrationControl.Clicked += (c, e) =>
            {
                LaunchRegistrationUtility();
            };

            List<CredentialControl> controls = new List<CredentialControl>
            {
                IconControl,
                TitleControl,
                new SmallTextControl(this, "CHOOSE LOGIN OPTION")
            };

            if (Usage == _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CREDUI)
            {
                if (ClientStatus.UserConnected)
                {
                    // In CredUI the claims link needs the Claims flag and one of four device
                    // types: Android, IPhone, IPad or COD.
                    if (ClientStatus.AuthenticatorTypes.HasFlag(Common.AuthenticatorType.Claims) &&
                        (ClientStatus.DeviceType == Common.DeviceType.Android ||
                        ClientStatus.DeviceType == Common.DeviceType.IPhone ||
                        ClientStatus.DeviceType == Common.DeviceType.IPad ||
                        ClientStatus.DeviceType == Common.DeviceType.COD))
                    {
                        controls.Add(gateKeeperLoginControl);
                    }

                    // The smart card link needs both the Smartcard flag and the SmartCardCSP
                    // device type.
                    if (ClientStatus.AuthenticatorTypes.HasFlag(Common.AuthenticatorType.Smartcard) &&
                        ClientStatus.DeviceType == Common.DeviceType.SmartCardCSP)
                    {
                        controls.Add(smartcardLoginControl);
                    }

                    // The email link excludes all five device types used above. For any single
                    // device, then, at most one of the claims, smart card and email links is
                    // shown. For example, an IPhone with both the Claims and Email flags gets only
                    // the claims link.
                    if (ClientStatus.AuthenticatorTypes.HasFlag(Common.AuthenticatorType.Email) &&
                        ClientStatus.DeviceType != Common.DeviceType.Android &&
                        ClientStatus.DeviceType != Common.DeviceType.IPhone &&
                        ClientStatus.DeviceType != Common.DeviceType.IPad &&
                        ClientStatus.DeviceType != Common.DeviceType.COD &&
                        ClientStatus.DeviceType != Common.DeviceType.SmartCardCSP)
                    {
                        controls.Add(emailLoginControl);
                    }
                }

                // This link is added even with no connected user, in which case it is the only
                // option under the heading.
                controls.Add(adminAccessLoginControl);
            }
            else
            {
                // Outside CredUI, remote sessions lose the claims and smart card links, but email,
                // recovery and admin links remain.
                if (ClientStatus.AuthenticatorTypes.HasFlag(Common.AuthenticatorType.Claims) && !IsRemote)
                {
                    controls.Add(gateKeeperLoginControl);
                }

                if (ClientStatus.AuthenticatorTypes.HasFlag(Common.AuthenticatorType.Smartcard) && !IsRemote)
                {
                    controls.Add(smartcardLoginControl);
                }

                if (ClientStatus.AuthenticatorTypes.HasFlag(Common.AuthenticatorType.Email))
                {
                    controls.Add(emailLoginControl);
                }

                controls.Add(recoveryCodeLoginControl);
                controls.Add(adminAccessLoginControl);

                // Self registration needs the feature enabled and a local session.
                if (ClientStatus.UserRegistrationEnabled && !IsRemote)
                {
                    controls.Add(registrationControl);
                }
            }

            return controls;
        }

        public override LoginStructure OnLogin()
        {
            // The result carries only a status and no credential or next page.
            return new LoginStructure { StatusInfo = new StatusInfo { Icon = CredProvider.NET.Interop2._CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_SUCCESS, Text = "Choose a login method" } };
        }

        public override LoginPages GetPageInfo()
        {
            return LoginPages.PAGE_LOGIN_OPTIONS;
        }
    }
}
