/*
 * Defines the pages of a sign-in flow; each builds an ordered list of controls in GetControls and
 * decides the next step in OnLogin by returning a LoginStructure that carries a status message, a
 * next page or a credential. LoginOptionsPage offers links chosen from the connected client's
 * authenticator flags and device type, and each of its links swaps in a new page through
 * ChangePage. The recovery code and admin access pages check the typed secret through a blocking
 * API call and, on success, lead to WindowsLoginPage, which builds a NetworkCredential from the
 * typed fields. OTPPage exchanges a code for credentials and then returns one directly, asks for a
 * password, or hands a list to MultipleCredentialsPage for selection. The pages share the
 * provider's session id, client status and ChosenCredential.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Serilog;
using System.Net;
using System.Security.Principal;
using System.Runtime.InteropServices;
using GateKeeper.DataService.Windows;
using GateKeeper.Common;

using GateKeeper.CredentialProviderCommon.Windows.Enums;
using GateKeeper.CredentialProviderCommon.Windows.CPHelpers;
namespace GateKeeper.CredentialProvider.Remote
{
    #region Recovery Code Page

    /// <summary>
    /// Page that checks a recovery code with the server before allowing a Windows username and
    /// password login.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    public sealed class RecoveryCodePage : CredentialPage
    {
        /// <summary>
        /// Created anew on each GetControls call, so OnLogin reads the field from the latest
        /// control list.
        /// </summary>
        private PasswordTextControl adminAccessControl;

        public RecoveryCodePage(GKCP provider) : base(provider) { }

        public override IEnumerable<CredentialControl> GetControls()
        {
            // The true argument asks for initial focus on the code field.
            adminAccessControl = new PasswordTextControl(this, "", "RECOVERY CODE", true);

            CommandLinkControl altOptions = new CommandLinkControl(this, "Sign-in options");
            // The link replaces this page with the options list, and the typed code is not passed
            // on.
            altOptions.Clicked += (e, m) => ChangePage(new LoginOptionsPage(Provider));

            // The order of this list fixes each control's field index, which the submit button and
            // the text setters look up through Owner.IndexOf.
            return new List<CredentialControl>
                    {
                        IconControl,
                        TitleControl,
                        new SmallTextControl(this, "RECOVERY CODE LOGIN"),
                        adminAccessControl,
                        altOptions,
                        new SubmitButtonControl(this, adminAccessControl)
                    };
        }

        public override LoginPages GetPageInfo()
        {
            return LoginPages.RECOVERY_CODE_PAGE;
        }

        public override LoginStructure OnLogin()
        {
            Log.Information(LogMethodCall.MethodCall());

            // A null or empty code fails here with the "required" message and never reaches the
            // server.
            if (!string.IsNullOrEmpty(adminAccessControl.Text))
            {
                // Sends the typed code and the provider's session id, and blocks on Result until
                // the check returns.
                var adminAccessResult =
                    APICalls.CPValidateRecoveryCode(
                        new CPAdminOrRecoveryCodeAccessDto
                        {
                            CredUI = true,
                            Password = adminAccessControl.Text
                        }, Provider.SessionId).Result;

                // Both the call and the server's verdict must succeed; a rejected code and a
                // failed call both give the "incorrect" message.
                if (adminAccessResult.Succeeded && adminAccessResult.Data.Success)
                {
                    // Success moves on to the Windows login page rather than producing a
                    // credential here.
                    return new LoginStructure
                    {
                        NextPage = new WindowsLoginPage(Provider)
                    };
                }

                return new LoginStructure
                {
                    StatusInfo = new StatusInfo
                    {
                        Icon = CredProvider.NET.Interop2._CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR,
                        Text = "Recovery code is incorrect"
                    }
                };
            }

            return new LoginStructure
            {
                StatusInfo = new StatusInfo
                {
                    Icon = CredProvider.NET.Interop2._CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR,
                    Text = "Recovery code is required"
                }
            };
        }
    }
    #endregion

    #region Admin Access Page

    /// <summary>
    /// Same flow as RecoveryCodePage, except that the typed password goes to the admin access
    /// check.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    public sealed class AdminAccessPage : CredentialPage
    {
        private PasswordTextControl adminAccessControl;

        public AdminAccessPage(GKCP provider) : base(provider) { }

        public override IEnumerable<CredentialControl> GetControls()
        {
            adminAccessControl = new PasswordTextControl(this, "", "ADMIN ACCESS PASSWORD", true);

            CommandLinkControl altOptions = new CommandLinkControl(this, "Sign-in options");
            altOptions.Clicked += (e, m) => ChangePage(new LoginOptionsPage(Provider));

            return new List<CredentialControl>
                    {
                        IconControl,
                        TitleControl,
                        new SmallTextControl(this, "ADMIN ACCESS LOGIN"),
                        adminAccessControl,
                        altOptions,
                        new SubmitButtonControl(this, adminAccessControl)
                    };
        }

        public override LoginPages GetPageInfo()
        {
            return LoginPages.ADMIN_ACCESS_PAGE;
        }

        public override LoginStructure OnLogin()
        {
            Log.Information(LogMethodCall.MethodCall());

            // A null or empty password is rejected without calling the server.
            if (!string.IsNullOrEmpty(adminAccessControl.Text))
            {
                var adminAccessResult =
                    APICalls.CPValidateAdminAccess(
                        new CPAdminOrRecoveryCodeAccessDto
                        {
                            CredUI = true,
                            Password = adminAccessControl.Text
                        }, Provider.SessionId).Result;

                // A failed call and a rejected password both end in the "incorrect" message.
                if (adminAccessResult.Succeeded && adminAccessResult.Data.Success)
                {
                    return new LoginStructure
                    {
                        NextPage = new WindowsLoginPage(Provider)
                    };
                }

                return new LoginStructure
                {
                    StatusInfo = new StatusInfo
                    {
                        Icon = CredProvider.NET.Interop2._CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR,
                        Text = "Admin Access Password is incorrect"
                    }
                };
            }

            return new LoginStructure
            {
                StatusInfo = new StatusInfo
                {
                    Icon = CredProvider.NET.Interop2._CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR,
                    Text = "Admin Access Password is Required"
                }
            };
        }
    }

    #endregion
    #region Credential Page

    /// <summary>
    /// Lets the user pick one of several credentials returned by a lookup, then signs in or routes
    /// on to a PIN or password page.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    internal class MultipleCredentialsPage : CredentialPage
    {
        private ComboBoxControl listCredentialsControl;

        /// <summary>
        /// Supplied by the caller. OnAdvise adds entries in this list's order, so a selected combo
        /// index maps straight to an element here.
        /// </summary>
        private readonly List<CPFindCredentialsResponseCredential> credentialsList;

        // Constructor
        public MultipleCredentialsPage(GKCP provider, List<CPFindCredentialsResponseCredential> dto) : base(provider)
        {
            this.credentialsList = dto;
        }

        // Overrides and methods
        public override IEnumerable<CredentialControl> GetControls()
        {
            CommandLinkControl homepage = new CommandLinkControl(this, "Home");
            homepage.Clicked += (e, m) => GoToHomePage();

            // Starts with no entries; the box is filled in OnAdvise.
            this.listCredentialsControl = new ComboBoxControl(this, 0, new string[0], true);

            return new List<CredentialControl>
                    {
                        IconControl,
                        TitleControl,
                        new SmallTextControl(this, "SELECT YOUR CREDENTIAL TO LOGIN"),
                        listCredentialsControl,
                        new SubmitButtonControl(this, listCredentialsControl),
                        homepage
                    };
        }

        public override LoginPages GetPageInfo()
        {
            return LoginPages.SELECT_CRED_PAGE;
        }

        public override void OnAdvise()
        {
            // Removes entries from the last index down, so each removal leaves the lower indices
            // in place; with three entries it removes 2, then 1, then 0.
            for (int i = listCredentialsControl.Count - 1; i >= 0; i--)
            {
                listCredentialsControl.Remove(i);
            }

            bool displayWName = false;
            // Names are shown only when the list holds more than one distinct UserID. For an empty
            // list, Any returns false without running the lambda, so FirstOrDefault is never
            // reached.
            if (credentialsList.Any(x => credentialsList.FirstOrDefault().UserID != x.UserID))
            {
                displayWName = true;
            }

            foreach (var cred in credentialsList)
            {
                string cbText = displayWName ? cred.DisplayName + ": " + cred.Credential.Domain + "\\" + cred.Credential.UserName : cred.Credential.Domain + "\\" + cred.Credential.UserName;
                listCredentialsControl.Add(cbText);
            }

            base.OnAdvise();
        }

        /// <summary>
        /// Clears the entries so the next OnAdvise starts from an empty box.
        /// </summary>
        public override void OnUnadvise()
        {
            for (int i = listCredentialsControl.Count - 1; i >= 0; i--)
            {
                listCredentialsControl.Remove(i);
            }
            base.OnUnadvise();
        }

        public override LoginStructure OnLogin()
        {
            // The pick is stored on the provider so that the follow-up pages read it from there.
            var chosenCredential = this.credentialsList[listCredentialsControl.SelectedIndex];
            Provider.ChosenCredential = chosenCredential;

            // An expired PIN is checked before the password requirement, so a credential with both
            // flags goes to the PIN update page first.
            if (Provider.ChosenCredential.PINExpired)
                return new LoginStructure { NextPage = new UpdatePINPage(Provider) };
            else if (Provider.ChosenCredential.RequirePassword)
                return new LoginStructure { NextPage = new VerifyPasswordPage(Provider) };
            // When neither flag is set, the stored credential is returned for sign-in.
            return new LoginStructure { Credential = Provider.ChosenCredential.Credential };
        }
    }
    #endregion

    #region Credential Page

    [ClassInterface(ClassInterfaceType.None)]
    public sealed class OTPPage : CredentialPage
    {
        private PasswordTextControl otpControl;
        private SmallTextControl messageControl;
        /// <summary>
        /// The constructor overwrites this initializer, so the field holds whatever the caller
        /// passes, null included.
        /// </summary>
        private readonly CPFindUserByEmailResponse otpUser = new CPFindUserByEmailResponse();

        // Constructor
        public OTPPage(GKCP provider, CPFindUserByEmailResponse dto) : base(provider)
        {
            this.otpUser = dto;
        }

        // Overrides and methods
        public override IEnumerable<CredentialControl> GetControls()
        {
            this.otpControl = new PasswordTextControl(this, "", "OTP CODE", true);
            this.messageControl = new SmallTextControl(this, "Enter your one-time-passcode.");

            CommandLinkControl altOptions = new CommandLinkControl(this, "Sign-in options");
            altOptions.Clicked += (e, m) => ChangePage(new LoginOptionsPage(Provider));

            return new List<CredentialControl>
                    {
                        IconControl,
                        TitleControl,
                        new SmallTextControl(this, "ENTER YOUR OTP CODE"),
                        messageControl,
                        otpControl,
                        new SubmitButtonControl(this, otpControl),
                        altOptions
                    };
        }

        public override LoginPages GetPageInfo()
        {
            return LoginPages.OTP_LOGIN_PAGE;
        }

        /// <summary>
        /// The checks run in order: not connected, then not an OTP connection; only when both pass
        /// does the message show the client's user name.
        /// </summary>
        public override void OnSelected()
        {
            if (!Provider.ClientStatus.UserConnected)
            {
                this.messageControl.Text = "GateKeeper user not connected";
            }
            else if (!Provider.ClientStatus.IsOtp)
            {
                this.messageControl.Text = "User not connected via one-time-passcode";
            }
            else this.messageControl.Text = Provider.ClientStatus.UserName;

            base.OnSelected();
        }

        /// <summary>
        /// Clears the code so that a typed value does not remain when the page comes back.
        /// </summary>
        public override void OnDeselected()
        {
            this.otpControl.Text = string.Empty;
            base.OnDeselected();
        }

        public override LoginStructure OnLogin()
        {
            Log.Information(LogMethodCall.MethodCall());
            // A null or empty code fails locally without calling the server.
            if (String.IsNullOrEmpty(this.otpControl.Text))
            {
                return new LoginStructure
                {
                    StatusInfo = new StatusInfo { Icon = CredProvider.NET.Interop2._CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR, Text = "OTP code is required." }
                };
            }
            
            // Sends the code with an empty UserID and the session id, and blocks on Result until
            // the lookup returns.
            var resultCodeREsult = APICalls.CPFindCredentialsWithOTP(new CPValidateOTPDto { 
                CredUI = true,
                Code = this.otpControl.Text,
                UserID = Guid.Empty
            }, Provider.SessionId).Result;

            if (resultCodeREsult.Succeeded)
            {
                if (resultCodeREsult.Data != null)
                {
                    CPFindCredentialsResponse result = resultCodeREsult.Data;

                    // The code is cleared as soon as response data arrives, whatever the response
                    // code, so each attempt needs a freshly typed code.
                    this.otpControl.Text = string.Empty;

                    switch (result.ResponseCode)
                    {
                        case LoginResponseCode.InvalidToken:
                            return new LoginStructure
                            {
                                StatusInfo = new StatusInfo { Icon = CredProvider.NET.Interop2._CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR, Text = "Invalid OTP Code" }
                            };
                        case LoginResponseCode.UserNotConnected:
                            return new LoginStructure
                            {
                                StatusInfo = new StatusInfo { Icon = CredProvider.NET.Interop2._CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR, Text = "GateKeeper user is not currently connected" }
                            };
                        case LoginResponseCode.NoCredentials:
                            return new LoginStructure
                            {
                                StatusInfo = new StatusInfo { Icon = CredProvider.NET.Interop2._CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR, Text = "No Valid Credentials" }
                            };
                        case LoginResponseCode.DeviceNotActive:
                            return new LoginStructure
                            {
                                StatusInfo = new StatusInfo { Icon = CredProvider.NET.Interop2._CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR, Text = "A different method or device is currently active" }
                            };
                        // On Success, exactly one credential either signs in directly or leads to
                        // a password check, and any other count, zero included, goes to the
                        // selection page. Other unlisted codes break out to the fallback below.
                        default:
                            if (result.ResponseCode == LoginResponseCode.Success)
                            {
                                if (result.Credentials.Count == 1)
                                {
                                    Provider.ChosenCredential = result.Credentials.FirstOrDefault();
                                    if (Provider.ChosenCredential.RequirePassword)
                                        return new LoginStructure { NextPage = new VerifyPasswordPage(Provider) };
                                    else
                                        return new LoginStructure { Credential = Provider.ChosenCredential.Credential };
                                }
                                return new LoginStructure { NextPage = new MultipleCredentialsPage(Provider, result.Credentials) };
                            }
                            break;
                    }
                }
            }
            // A failed call, missing data or an unlisted response code reopens a fresh OTP page
            // with no user data.
            return new LoginStructure { NextPage = new OTPPage(Provider, null) };
        }
    }
    #endregion

    #region GateKeeper Login Page
    /// <summary>
    /// Lists the sign-in methods the connected client can use, each as a link that replaces this
    /// page.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    public sealed class LoginOptionsPage : CredentialPage
    {
        public LoginOptionsPage(GKCP provider) : base(provider) { }

        public override IEnumerable<CredentialControl> GetControls()
        {
            CommandLinkControl gatekeeperAcc = new CommandLinkControl(this, "GateKeeper Login");
            gatekeeperAcc.Clicked += (e, m) => ChangePage(new GateKeeperLoginPage(Provider));

            CommandLinkControl smartcard = new CommandLinkControl(this, "Smartcard Login");
            smartcard.Clicked += (e, m) => ChangePage(new SmartCardPINPage(Provider, null));

            CommandLinkControl otpCard = new CommandLinkControl(this, "One-Time-Passcode Login");
            otpCard.Clicked += (e, m) => ChangePage(new OTPPage(Provider, null));

            CommandLinkControl recoveryCode = new CommandLinkControl(this, "Recovery Code Login");
            recoveryCode.Clicked += (e, m) => ChangePage(new RecoveryCodePage(Provider));

            CommandLinkControl adminAccess = new CommandLinkControl(this, "Admin Access Login");
            adminAccess.Clicked += (e, m) => ChangePage(new AdminAccessPage(Provider));

            // The header controls always come first, and the option links are appended after them.
            List<CredentialControl> controls = new List<CredentialControl>
                    {
                        IconControl,
                        TitleControl,
                        new SmallTextControl(this, "CHOOSE LOGIN OPTION"),                     
                    };

            // Client-dependent options are added only while a user is connected; otherwise admin
            // access is the only link.
            if (Provider.ClientStatus.UserConnected)
            {
                if (Provider.ClientStatus.AuthenticatorTypes.HasFlag(AuthenticatorType.TrustedDevice))
                {
                    // Trusted-device login is offered only for the four mobile and tablet device
                    // types.
                    if (Provider.ClientStatus.DeviceType == DeviceType.AndroidMobile || 
                        Provider.ClientStatus.DeviceType == DeviceType.iOSMobile ||
                        Provider.ClientStatus.DeviceType == DeviceType.AndroidTablet ||
                        Provider.ClientStatus.DeviceType == DeviceType.iOSTablet)
                    {
                        controls.Add(gatekeeperAcc);
                    }
                }

                // Smartcard login needs both the smartcard flag and a Windows device.
                if (Provider.ClientStatus.AuthenticatorTypes.HasFlag(AuthenticatorType.Smartcard) && Provider.ClientStatus.DeviceType == DeviceType.Windows)
                {
                    controls.Add(smartcard);
                }

                // OTP is offered only for device types outside those five. As a result, any one
                // device type gets at most one of these three links.
                if (Provider.ClientStatus.AuthenticatorTypes.HasFlag(AuthenticatorType.OneTimePasscode) && (
                    Provider.ClientStatus.DeviceType != DeviceType.AndroidMobile &&
                    Provider.ClientStatus.DeviceType != DeviceType.iOSMobile &&
                    Provider.ClientStatus.DeviceType != DeviceType.AndroidTablet &&
                    Provider.ClientStatus.DeviceType != DeviceType.iOSTablet &&
                    Provider.ClientStatus.DeviceType != DeviceType.Windows))
                {
                    controls.Add(otpCard);
                }
            }

            // Admin access is appended whether or not a user is connected.
            controls.Add(adminAccess);

            return controls;
        }
        
        /// <summary>
        /// Submitting here only shows a prompt; navigation happens in the link handlers.
        /// </summary>
        public override LoginStructure OnLogin()
        {
            return new LoginStructure
            {
                StatusInfo = new StatusInfo { Icon = CredProvider.NET.Interop2._CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_SUCCESS, Text = "Choose a login method" }
            };
        }

        public override LoginPages GetPageInfo()
        {
            return LoginPages.LOGIN_OPTIONS_PAGE;
        }
    }

    #endregion

    #region Windows Login Page

    /// <summary>
    /// Collects a Windows username and password and returns them as the sign-in credential.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    public sealed class WindowsLoginPage : CredentialPage
    {
        private EditTextControl usernameControl;
        private PasswordTextControl passwordControl;

        public WindowsLoginPage(GKCP provider) : base(provider) { }

        public override IEnumerable<CredentialControl> GetControls()
        {
            // Gets initial focus; the hint asks for the account in Domain\Username form.
            usernameControl = new EditTextControl(this, "", "Domain\\Username", true);
            passwordControl = new PasswordTextControl(this, "", "Password", false);

            CommandLinkControl homepage = new CommandLinkControl(this, "Home");
            homepage.Clicked += (e, m) => GoToHomePage();

            return new List<CredentialControl>
                    {
                        IconControl,
                        TitleControl,
                        new SmallTextControl(this, "WINDOWS LOGIN"),
                        usernameControl,
                        passwordControl,
                        homepage,
                        new SubmitButtonControl(this, passwordControl)
                    };
        }

        public override LoginPages GetPageInfo()
        {
            return LoginPages.WINDOWS_LOGIN_PAGE;
        }

        public override LoginStructure OnLogin()
        {
            Log.Information(LogMethodCall.MethodCall());
            // The username is checked first, so when both fields are empty only "Invalid username"
            // is shown.
            if (string.IsNullOrEmpty(usernameControl.Text))
            {
                return new LoginStructure
                {
                    StatusInfo = new StatusInfo { Icon = CredProvider.NET.Interop2._CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR, Text = "Invalid username" }
                };
            }

            if (string.IsNullOrEmpty(passwordControl.Text))
            {
                return new LoginStructure
                {
                    StatusInfo = new StatusInfo { Icon = CredProvider.NET.Interop2._CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR, Text = "Invalid password" }
                };
            }

            // The typed text, including any domain prefix, becomes the credential's user name
            // unchanged; nothing here splits it.
            return new LoginStructure { Credential = new NetworkCredential(usernameControl.Text, passwordControl.Text) };
        }

        /// <summary>
        /// Receives the outcome of the sign-in attempt; only InvalidCredential is handled here, and
        /// every other result goes to the base class.
        /// </summary>
        public override StatusInfo OnLoginResult(LoginResult result)
        {
            if (result == LoginResult.InvalidCredential)
            {
                // Clears only the password, so the username stays filled in for the retry.
                passwordControl.Text = string.Empty;
                return new StatusInfo { Icon = CredProvider.NET.Interop2._CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR, Text = "Username and/or password are incorrect." };
            }
            return base.OnLoginResult(result);
        }
    }

    #endregion
}
