/*
 * Turns a find-credentials response into a LoginStructure. The result carries a status message, a
 * next page, or a credential to log in with. LoginAllowed leads to CreateLoginStructure: with
 * exactly one credential it becomes the chosen one and goes to
 * CreateLoginStructureForChosenCredential, and otherwise the user picks from
 * MultipleCredentialsPage. For the chosen credential, an expired PIN leads to UpdatePINPage, a
 * required password leads to VerifyPasswordPage, and otherwise the credential is used directly.
 * Every other response code maps to an error text, a next page, or both.
 */
using GateKeeper.Common;
using System.Linq;

namespace GateKeeper.CredentialProviderCredUI.Windows
{
    internal static class LoginStructureHelper
    {
        internal static LoginStructure CreateLoginStructure(IGKCPContext context, CPFindCredentialsResponse findCredentialsResponse)
        {
            // Only a count of exactly one is chosen automatically. Zero or several credentials
            // both go to MultipleCredentialsPage.
            if (findCredentialsResponse.Credentials.Count == 1)
            {
                // The choice is stored in the context because the PIN, password and login pages
                // read it from there.
                context.ChosenCredential = findCredentialsResponse.Credentials.FirstOrDefault();
                return CreateLoginStructureForChosenCredential(context);
            }

            return new LoginStructure()
            {
                NextPage = new MultipleCredentialsPage(context, findCredentialsResponse.Credentials)
            };
        }

        internal static LoginStructure CreateLoginStructureBasedOnResponseCode(IGKCPContext context, CPFindCredentialsResponse findCredentialsResponse)
        {
            // Each case builds a new LoginStructure. Only LoginAllowed can lead to a credential
            // being returned.
            switch (findCredentialsResponse.ResponseCode)
            {

                //Success
                case LoginResponseCode.LoginAllowed:
                    return LoginStructureHelper.CreateLoginStructure(context, findCredentialsResponse);

                // GateKeeper Computer Is Not Active
                case LoginResponseCode.GateKeeperResponseZoneNotActive:
                    // The zone-not-active code is shown to the user as a Bluetooth or token-range
                    // problem.
                    return new LoginStructure()
                    {
                        StatusInfo = new CredentialProviderCommon.Windows.Models.StatusInfo
                        {
                            Icon = CredProvider.NET.Interop2._CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR,
                            Text = "Bluetooth not scanning or no tokens in range"
                        }
                    };

                //token out of range
                case LoginResponseCode.GateKeeperDeviceResponseOutOfRange:
                    // No next page is set, so the user stays on the current page and can retry.
                    return new LoginStructure()
                    {
                        StatusInfo = new CredentialProviderCommon.Windows.Models.StatusInfo()
                        {
                            Icon = CredProvider.NET.Interop2._CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR,
                            Text = "Bring your token closer and try again"
                        }
                    };

                //invalid pin
                case LoginResponseCode.GateKeeperPinResponseFailed:
                // The PIN failure, device-not-in-range and OTP failure codes share one message.
                case LoginResponseCode.GateKeeperResponseDeviceNotInRange:
                case LoginResponseCode.GateKeeperOTPResponseFailed:
                    return new LoginStructure()
                    {
                        StatusInfo = new CredentialProviderCommon.Windows.Models.StatusInfo()
                        {
                            Icon = CredProvider.NET.Interop2._CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR,
                            Text = "Invalid PIN or device not found"
                        }
                    };

                //Smart Card authentication failed
                case LoginResponseCode.GateKeeperSmartCardResponseFailed:
                    return new LoginStructure()
                    {
                        StatusInfo = new CredentialProviderCommon.Windows.Models.StatusInfo()
                        {
                            Icon = CredProvider.NET.Interop2._CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR,
                            Text = "Invalid Smartcard or unauthorized user"
                        }
                    };

                //gkuser not connected and method not allowed
                case LoginResponseCode.GateKeeperUserResponseNotActive:
                // These two codes share one case, and the code picks the text. Only
                // GateKeeperUserResponseNotActive also moves to GateKeeperLoginPage;
                // MethodNotAllowed leaves NextPage null.
                case LoginResponseCode.GateKeeperUserResponseMethodNotAllowed:
                    return new LoginStructure()
                    {
                        StatusInfo = new CredentialProviderCommon.Windows.Models.StatusInfo()
                        {
                            Icon = CredProvider.NET.Interop2._CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR,
                            Text = findCredentialsResponse.ResponseCode == LoginResponseCode.GateKeeperUserResponseMethodNotAllowed ?
                            "Automatic login is not allowed here" : "GateKeeper user is not currently connected"
                        },
                        NextPage = findCredentialsResponse.ResponseCode == LoginResponseCode.GateKeeperUserResponseNotActive ? new GateKeeperLoginPage(context) : null,
                    };

                //password not verified
                case LoginResponseCode.GateKeeperPasswordResponseFailed:
                    // The password-failed code is reported as a different method or device being
                    // active.
                    return new LoginStructure()
                    {
                        StatusInfo = new CredentialProviderCommon.Windows.Models.StatusInfo()
                        {
                            Icon = CredProvider.NET.Interop2._CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR,
                            Text = "A different method or device is currently active"
                        }
                    };

                //No API response, gkuser login disabled
                case LoginResponseCode.GateKeeperResponseFailed:
                // These codes share a case. DeviceResponseNotActive shows "No Valid Credentials",
                // and ResponseFailed shows that login is disabled.
                case LoginResponseCode.GateKeeperDeviceResponseNotActive:
                    return new LoginStructure()
                    {
                        StatusInfo = new CredentialProviderCommon.Windows.Models.StatusInfo()
                        {
                            Icon = CredProvider.NET.Interop2._CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR,
                            Text = findCredentialsResponse.ResponseCode == LoginResponseCode.GateKeeperDeviceResponseNotActive ?
                            "No Valid Credentials" : "GateKeeper Login is Disabled"
                        }
                    };

                // The TOTP failure gets its own message.
                case LoginResponseCode.GateKeeperTOTPResponseFailed:
                    return new LoginStructure()
                    {
                        StatusInfo = new CredentialProviderCommon.Windows.Models.StatusInfo()
                        {
                            Icon = CredProvider.NET.Interop2._CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR,
                            Text = "Invalid OTP Code"
                        }
                    };

                // Login disabled due to too many failed login attempts
                case LoginResponseCode.GateKeeperUserLockResponseFailed:
                    // No status text is set. AccessLockedPage shows the countdown until failed
                    // attempts are cleared.
                    return new LoginStructure()
                    {
                        NextPage = new AccessLockedPage(context)
                    };

                case LoginResponseCode.GateKeeperComputerResponseNotRegistered:
                    // An empty structure: no status, no next page and no credential.
                    return new LoginStructure()
                    {
                    };

                default:
                    // Any code not listed above shows a generic error and returns to the page
                    // given by context.GetHomePage().
                    return new LoginStructure()
                    {
                        StatusInfo = new CredentialProviderCommon.Windows.Models.StatusInfo()
                        {
                            Icon = CredProvider.NET.Interop2._CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR,
                            Text = "Unknown error in GateKeeper credential provider"
                        },
                        NextPage = context.GetHomePage()
                    };
            }
        }

        /// <summary>
        /// Requires context.ChosenCredential to be set. PIN expiry is checked first, so a
        /// credential with an expired PIN that also requires a password goes to UpdatePINPage.
        /// </summary>
        internal static LoginStructure CreateLoginStructureForChosenCredential(IGKCPContext context)
        {
            if (context.ChosenCredential.PINExpired)
            {
                return new LoginStructure()
                {
                    NextPage = new UpdatePINPage(context)
                };
            }
            if (context.ChosenCredential.RequirePassword)
            {
                return new LoginStructure()
                {
                    NextPage = new VerifyPasswordPage(context)
                };
            }

            // With neither flag set, the stored credential is returned for a direct login.
            return new LoginStructure()
            {
                Credential = context.ChosenCredential.Credential
            };
        }
    }
}
