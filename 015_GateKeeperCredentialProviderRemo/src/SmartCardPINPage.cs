/*
 * Asks for a smart-card PIN and turns the service's answer into the next step of sign-in.
 * OnSelected and OnLogin both read Provider.ClientStatus to require a connected user on a smart
 * card. OnLogin then sends the PIN, clears the field, and maps the response code to an error
 * status, a follow-up page or a finished credential. With exactly one credential it sets
 * Provider.ChosenCredential and goes to a PIN update, a password check or direct login; otherwise
 * it hands the list to MultipleCredentialsPage. GetControls must run first, because the other
 * methods use the controls it creates.
 */
using CredProvider.NET.Interop2;
using GateKeeper.DataService.Windows;
using GateKeeper.Common;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;

using GateKeeper.CredentialProviderCommon.Windows.Enums;
using GateKeeper.CredentialProviderCommon.Windows.CPHelpers;
namespace GateKeeper.CredentialProvider.Remote
{
    [ClassInterface(ClassInterfaceType.None)]
    public sealed class SmartCardPINPage : CredentialPage
    {
        PasswordTextControl pinControl;
        SmallTextControl messageControl;
        SmallTextControl statusTextControl;
        private string message;

        public SmartCardPINPage(GKCP provider, string m = null) : base(provider)
        {
            message = m;
        }

        public override IEnumerable<CredentialControl> GetControls()
        {
            pinControl = new PasswordTextControl(this, "", "SMARTCARD PIN", true);

            var prevPage = new CommandLinkControl(this, "Sign-in options");
            prevPage.Clicked += (e, m) =>
            {
                ChangePage(new LoginOptionsPage(Provider));
            };

            messageControl = new SmallTextControl(this, "Enter your Smartcard PIN");

            // Initial text comes from the provider; OnAdvise refreshes it later.
            statusTextControl = new SmallTextControl(this, Provider.StatusText);

            return new List<CredentialControl>
            {
                IconControl,
                TitleControl,
                new SmallTextControl(this, "SMARTCARD LOGIN"),
                messageControl,
                pinControl,
                statusTextControl,
                prevPage,
                new SubmitButtonControl(this, pinControl)
            };
        }

        public override LoginPages GetPageInfo()
        {
            return LoginPages.SMARTCARD_PIN_PAGE;
        }

        public override void OnAdvise()
        {
            // Re-reads the provider's status text each time the page is advised.
            statusTextControl.Text = Provider.StatusText;
            base.OnAdvise();
        }

        public override void OnSelected()
        {
            if (!string.IsNullOrEmpty(message))
            {
                messageControl.Text = message;
            }

            // Whichever branch runs overwrites the text set above, so the connection state decides
            // the final message.
            if (!Provider.ClientStatus.UserConnected)
            {
                messageControl.Text = "GateKeeper user not connected";
            }
            else if (Provider.ClientStatus.DeviceType != DeviceType.SmartCard)
            {
                messageControl.Text = "User not connected via smartcard";
            }
            else
            {
                messageControl.Text = Provider.ClientStatus.UserName;
            }

            base.OnSelected();
        }

        public override LoginStructure OnLogin()
        {
            // CredUI is fixed to true, so the connection checks below always run.
            var dto = new CPSmartCardLoginDto
            {
                Background = false,
                CredUI = true,
                Pin = pinControl.Text
            };

            // These checks use Provider.ClientStatus as last stored, before any call to the
            // service is made.
            if (dto.CredUI)
            {
                if (!Provider.ClientStatus.UserConnected)
                {
                    return new LoginStructure
                    {
                        StatusInfo = new StatusInfo
                        {
                            Icon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR,
                            Text = "GateKeeper user is not currently connected"
                        }
                    };
                }
                else if (Provider.ClientStatus.DeviceType != DeviceType.SmartCard)
                {
                    return new LoginStructure
                    {
                        StatusInfo = new StatusInfo
                        {
                            Icon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR,
                            Text = "A different login method or device is currently active"
                        }
                    };
                }
            }

            // .Result blocks the calling thread until the service answers. An exception from the
            // task surfaces as an AggregateException.
            var result = APICalls.CPFindCredentialsSmartCard(dto, Provider.SessionId).Result;

            // A failed call or missing data skips the switch and reaches the empty LoginStructure
            // at the end.
            if (result.Succeeded && result.Data != null)
            {
                var card = result.Data;

                // Cleared as soon as an answer arrives, so every outcome below leaves the PIN
                // field empty for the next try.
                pinControl.Text = string.Empty;

                switch (card.ResponseCode)
                {
                    case LoginResponseCode.LoginDisabled:
                        return new LoginStructure
                        {
                            StatusInfo = new StatusInfo
                            {
                                Icon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR,
                                Text = "GateKeeper Login is Disabled"
                            }
                        };

                    case LoginResponseCode.PinRequired:
                        return new LoginStructure
                        {
                            StatusInfo = new StatusInfo
                            {
                                Icon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR,
                                Text = "Smartcard PIN is required"
                            }
                        };

                    case LoginResponseCode.InvalidPin:
                    case LoginResponseCode.DeviceNotFound:
                        return new LoginStructure
                        {
                            StatusInfo = new StatusInfo
                            {
                                Icon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR,
                                Text = "Invalid PIN or device not found"
                            }
                        };

                    case LoginResponseCode.DifferentDeviceOrMethod:
                        return new LoginStructure
                        {
                            StatusInfo = new StatusInfo
                            {
                                Icon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR,
                                Text = "A different method or device is currently active"
                            }
                        };

                    case LoginResponseCode.NotConnected:
                        // Besides the error status, this case also moves to GateKeeperLoginPage.
                        return new LoginStructure
                        {
                            NextPage = new GateKeeperLoginPage(Provider),
                            StatusInfo = new StatusInfo
                            {
                                Icon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR,
                                Text = "GateKeeper user is not currently connected"
                            }
                        };

                    case LoginResponseCode.NoValidCredentials:
                        return new LoginStructure
                        {
                            StatusInfo = new StatusInfo
                            {
                                Icon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR,
                                Text = "No Valid Credentials"
                            }
                        };

                    case LoginResponseCode.AutoLoginNotAllowed:
                        return new LoginStructure
                        {
                            StatusInfo = new StatusInfo
                            {
                                Icon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR,
                                Text = "Automatic login is not allowed here"
                            }
                        };

                    case LoginResponseCode.UnequalCredentials:
                        // Returns an empty structure, with no status, credential or next page.
                        return new LoginStructure();

                    case LoginResponseCode.Success:
                        // A count of exactly 1 picks that credential. A count of 0, or of 2 or
                        // more, goes to MultipleCredentialsPage.
                        if (card.Credentials.Count == 1)
                        {
                            Provider.ChosenCredential = card.Credentials.FirstOrDefault();

                            // The expired PIN is checked before RequirePassword. A credential
                            // needing both goes to UpdatePINPage first, whose success path then
                            // opens VerifyPasswordPage.
                            if (Provider.ChosenCredential.PINExpired)
                            {
                                return new LoginStructure
                                {
                                    NextPage = new UpdatePINPage(Provider)
                                };
                            }
                            else if (Provider.ChosenCredential.RequirePassword)
                            {
                                return new LoginStructure
                                {
                                    NextPage = new VerifyPasswordPage(Provider)
                                };
                            }
                            else
                            {
                                return new LoginStructure
                                {
                                    Credential = Provider.ChosenCredential.Credential
                                };
                            }
                        }
                        else
                        {
                            return new LoginStructure
                            {
                                NextPage = new MultipleCredentialsPage(Provider, card.Credentials)
                            };
                        }
                    // Codes not listed fall through to the empty result below.
                    default:
                        break;
                }
            }

            // Also clears the PIN on the path where the call failed or returned no data.
            pinControl.Text = string.Empty;

            return new LoginStructure();
        }
    }
}
