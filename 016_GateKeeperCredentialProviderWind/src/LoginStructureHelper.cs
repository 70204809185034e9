/*
 * Turns a credential lookup response into the next login step: a credential to submit, a status
 * message, or a page to change to. CreateLoginStructureBasedOnResponseCode maps each response code
 * to a message or page and passes Success on to CreateLoginStructure. CreateLoginStructure first
 * tries a pending Remote Desktop (CredSSP) candidate, then uses the only returned credential or
 * offers a choice among several. Whenever a single credential is chosen, it is stored in
 * context.ChosenCredential. CreateLoginStructureForChosenCredential then decides whether a PIN
 * update or a password check must come before the credential is submitted.
 */
using CredProvider.NET.Interop2;
using GateKeeper.Common;
using GateKeeper.CredentialProviderCommon.Windows.Helpers;
using GateKeeper.CredentialProviderCommon.Windows.Models;
using System;
using System.Linq;

namespace GateKeeper.CredentialProvider.Windows
{
    internal static class LoginStructureHelper
    {
        /// <summary>
        /// Picks the first returned credential whose user name equals the candidate's, ignoring
        /// case, and whose domain GenericHelper.IsDomainEquivalent accepts. For example, candidate
        /// USER1 matches a credential for user1 when the domains are accepted as equivalent.
        /// </summary>
        private static LoginStructure CreateLoginStructureForCredSSPCandidate(IGKCPContext context,
            CPFindCredentialsResponse findCredentialsResponse)
        {
            /* Find matching GK credential and return that for automatic submission */
            var credential = findCredentialsResponse
                .Credentials
                .FirstOrDefault(c =>
                    string.Equals(c.Credential.UserName, context.CredSSPCandidate.UserName, StringComparison.OrdinalIgnoreCase) &&
                    GenericHelper.IsDomainEquivalent(c.Credential.Domain, context.CredSSPCandidate.Domain));

            if (credential != null)
            {
                // Logs the matched user, the domain and the blob's length, but not the blob's
                // contents.
                CPLogHelper.Info($"CredSSPCandidate matched: User={context.CredSSPCandidate.UserName}, Domain={context.CredSSPCandidate.Domain}, Bytes={context.CredSSPCandidate.OriginalBlob.Length}");

                context.ChosenCredential = credential;

                return CreateLoginStructureForChosenCredential(context);
            }
            else
            {
                // With no match, the candidate is discarded and only an error page is returned,
                // with no credential or status text.
                context.CredSSPCandidate = null;

                return new LoginStructure
                {
                    NextPage = new ErrorPage(context, "The account sent by Remote Desktop does not match any credential in your GateKeeper profile.Switching to regular login on the remote machine.", "Please contact your Hub administrator for assitance.")
                };
            }
        }

        internal static LoginStructure CreateLoginStructure(IGKCPContext context, CPFindCredentialsResponse findCredentialsResponse)
        {
            // A set CredSSP candidate takes priority, so the count-based choice below is skipped
            // even when exactly one credential came back.
            if (context.IsCredSSPCandidateSet)
                return CreateLoginStructureForCredSSPCandidate(context, findCredentialsResponse);

            // Exactly one credential is used directly. Any other count, zero included, goes to
            // MultipleCredentialsPage with the full list.
            if (findCredentialsResponse.Credentials.Count == 1)
            {
                context.ChosenCredential = findCredentialsResponse.Credentials.FirstOrDefault();

                return CreateLoginStructureForChosenCredential(context);
            }
            else
            {
                return new LoginStructure
                {
                    NextPage = new MultipleCredentialsPage(context, findCredentialsResponse.Credentials),
                };
            }
        }

        internal static LoginStructure CreateLoginStructureBasedOnResponseCode(IGKCPContext context, CPFindCredentialsResponse findCredentialsResponse)
        {
            // Only Success leads on to credential selection. Every other code yields a status
            // message, a page change, or both.
            switch (findCredentialsResponse.ResponseCode)
            {
                case LoginResponseCode.Success:
                    {
                        return CreateLoginStructure(context, findCredentialsResponse);
                    }
                case LoginResponseCode.BluetoothDisabled:
                    {
                        return new LoginStructure
                        {
                            StatusInfo = new StatusInfo
                            {
                                Icon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR,
                                Text = "Bluetooth not scanning or no tokens in range"
                            }
                        };
                    }
                case LoginResponseCode.NotInBluetoothRange:
                    {
                        return new LoginStructure
                        {
                            StatusInfo = new StatusInfo
                            {
                                Icon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR,
                                Text = "Bring your token closer and try again"
                            }
                        };
                    }
                // These three codes share one message.
                case LoginResponseCode.InvalidPin:
                case LoginResponseCode.DeviceNotFound:
                case LoginResponseCode.NotInIrisRange:
                    {
                        return new LoginStructure
                        {
                            StatusInfo = new StatusInfo
                            {
                                Icon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR,
                                Text = "Invalid PIN or device not found"
                            }
                        };
                    }
                case LoginResponseCode.ThirdPartyAccessDenied:
                    {
                        return new LoginStructure
                        {
                            StatusInfo = new StatusInfo
                            {
                                Icon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR,
                                Text = "Invalid Smartcard or unauthorized user"
                            }
                        };
                    }
                // Both codes show an error, but only UserNotLoggedIn also moves to
                // GateKeeperLoginPage. NonGateKeeperUserLockedOut leaves NextPage null.
                case LoginResponseCode.NonGateKeeperUserLockedOut:
                case LoginResponseCode.UserNotLoggedIn:
                    {
                        return new LoginStructure
                        {
                            StatusInfo = new StatusInfo
                            {
                                Icon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR,
                                Text = (findCredentialsResponse.ResponseCode == LoginResponseCode.NonGateKeeperUserLockedOut) ?
                                    "Automatic login is not allowed here" :
                                    "GateKeeper user is not currently connected"
                            },
                            NextPage = (findCredentialsResponse.ResponseCode == LoginResponseCode.UserNotLoggedIn) ? new GateKeeperLoginPage(context) : null
                        };
                    }
                case LoginResponseCode.InvalidState:
                    {
                        return new LoginStructure
                        {
                            StatusInfo = new StatusInfo
                            {
                                Icon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR,
                                Text = "A different method or device is currently active"
                            }
                        };
                    }
                // One case, two messages, chosen by the response code.
                case LoginResponseCode.NoValidCredentials:
                case LoginResponseCode.GateKeeperLoginDisabled:
                    {
                        return new LoginStructure
                        {
                            StatusInfo = new StatusInfo
                            {
                                Icon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR,
                                Text = (findCredentialsResponse.ResponseCode == LoginResponseCode.NoValidCredentials) ? "No Valid Credentials" :
                                    "GateKeeper Login is Disabled"
                            }
                        };
                    }
                case LoginResponseCode.InvalidOtpCode:
                    {
                        return new LoginStructure
                        {
                            StatusInfo = new StatusInfo
                            {
                                Icon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR,
                                Text = "Invalid OTP Code"
                            }
                        };
                    }
                // No status text is set here, and AccessLockedPage shows the countdown instead.
                case LoginResponseCode.AccessLocked:
                    {
                        return new LoginStructure
                        {
                            NextPage = new AccessLockedPage(context)
                        };
                    }
                // Returns an empty structure with no status, page or credential.
                case LoginResponseCode.LockedOut:
                    {
                        return new LoginStructure
                        {
                            /* Do Nothing */
                        };
                    }
                // Any code not listed above shows a generic error and returns to the page given by
                // context.GetHomePage.
                default:
                    {
                        /* unknown condition, shouldn't happen */
                        return new LoginStructure
                        {
                            StatusInfo = new StatusInfo
                            {
                                Icon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR,
                                Text = "Unknown error in GateKeeper credential provider"
                            },
                            NextPage = context.GetHomePage()
                        };
                    }
            }
        }

        internal static LoginStructure CreateLoginStructureForChosenCredential(IGKCPContext context)
        {
            // PINExpired is checked first, so a credential that needs both a new PIN and a
            // password goes to UpdatePINPage. Only when neither flag is set is the credential
            // returned for submission.
            if (context.ChosenCredential.PINExpired)
            {
                return new LoginStructure
                {
                    NextPage = new UpdatePINPage(context)
                };
            }
            else if (context.ChosenCredential.RequirePassword)
            {
                return new LoginStructure
                {
                    NextPage = new VerifyPasswordPage(context)
                };
            }

            return new LoginStructure
            {
                Credential = context.ChosenCredential.Credential
            };
        }

    }
}
