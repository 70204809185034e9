namespace GateKeeper.Core
{
    using DPUruNet;
    using GateKeeper.BLE;
    using GateKeeper.Common;
    using GateKeeper.DBSecure;
    using GateKeeper.DBSecure.Models;
    using Serilog;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net;
    using System.Security.Cryptography;
    using System.Text;
    using System.Threading;

    /// <summary>
    /// Manager for Credentials, finds login credentials and updates PINs and credentials
    /// </summary>
    internal class CredentialsManager
    {
        #region Constants/Member Variables

        private const double INVALID_PIN_WAIT_TIME = 1.0; // seconds
        /// <summary>
        /// Recency window: a device counts only if its client saw it within the last 6 seconds.
        /// Auto login, hit return, touch login and the PIN proximity poll all pass DateTime.Now
        /// minus this value.
        /// </summary>
        private const int LOGIN_LAST_SEEN_THRESH = 6; // seconds
        /// <summary>
        /// Used with two meanings: how long ValidNearbyDevices keeps polling for a PIN-matched
        /// device, and how fresh the last NFC card read must be for FindSmartCard to use it.
        /// </summary>
        private const double MAX_FIND_CREDS_TIME = 5.0; // seconds
        /// <summary>
        /// Level passed to GetTouchingKeys by touch login and by the controller touch search; both
        /// use the same -40 dB.
        /// </summary>
        private const double TOUCH_SENSITIVITY_LEVEL = -40; // dB
        /// <summary>
        /// Fixed unlock probability threshold used only by PIN login; the other proximity logins
        /// use the UnlockSensitivity setting instead. A PIN-matched device read at 0.35 is not
        /// accepted and marks the result as BelowUnlockLevel.
        /// </summary>
        private const double PIN_UNLOCK_LEVEL = 0.4;

        #endregion

        #region Public Methods/Accesors
        /// <summary>
        /// Find credentials for a login request
        /// </summary>
        /// <param name="pin">optional PIN associated with credentials</param>
        /// <param name="background">true if this is a background request</param>
        /// <param name="credUI">true if the request comes from the credential UI</param>
        /// <returns>list of credentials</returns>
        internal FindCredentialsResponse FindCredentials(string pin, bool background, bool credUI)
        {
            // Read once; the fingerprint branch ignores it and the GateKeeperLogin branch compares
            // it against each login method.
            LoginMethod loginMethod = Manager.Instance.ActiveLoginMethod;
            // Fingerprint takes precedence, but only for a background request with a fingerprint
            // captured under 4 seconds ago. Otherwise control falls through to the GateKeeperLogin
            // checks, and if that flag is not set the request ends at the Invalid Authenticator
            // Type response.
            if (Manager.Instance.CurrentSettings.AuthenticatorTypes.HasFlag(AuthenticatorType.Fingerprint))
            {

                if (background && Manager.Instance.lastFingerprint != null)
                {
                    // Example: a fingerprint captured 3.2 seconds ago qualifies; one captured 4.0
                    // seconds ago does not, and the request continues as if no fingerprint had
                    // been read.
                    if ((DateTime.Now - Manager.Instance.lastFingerprintTime).TotalSeconds < 4)
                    {
                        // The lock is checked before matching, so a locked computer never runs the
                        // fingerprint comparison.
                        if (Manager.Instance.CurrentSettings.AccessLockState)
                        {
                            return new FindCredentialsResponse()
                            {
                                Message = "Computer Access is Locked due to multiple failed login attempts",
                                ResponseCode = LoginResponseCode.ExceededMaxUnlockAttempts
                            };
                        }
                        else
                        {
                            // The 4 second freshness test above is the only one;
                            // FindCredentialsFingerprintLogin does not repeat it.
                            return FindCredentialsFingerprintLogin();
                        }
                    }
                }
            }

            if (Manager.Instance.CurrentSettings.AuthenticatorTypes.HasFlag(AuthenticatorType.GateKeeperLogin))
            {
                // Disabled login refuses background and PIN requests alike, but only after the
                // fingerprint branch had its chance.
                if (loginMethod == LoginMethod.DisableLogin)
                {
                    return new FindCredentialsResponse()
                    {
                        Message = "GateKeeper login is disabled",
                        ResponseCode = LoginResponseCode.NotInUse,
                    };
                }

                // Background requests never use a PIN. Credential UI background requests are
                // refused; auto login and auto enter, MultiDevice and QuickReturnTimeout each have
                // a finder; any other method, such as HitReturn, leaves this block and gets the
                // NotInUse response at the end.
                if (background)
                {
                    if (credUI)
                    {
                        return new FindCredentialsResponse()
                        {
                            Message = "Cannot auto login in cred UI",
                            ResponseCode = LoginResponseCode.InvalidPIN
                        };
                    }
                    else if (loginMethod == LoginMethod.AutoLogin || loginMethod == LoginMethod.AutoEnter)
                    {
                        return FindCredentialsAutoLogin();
                    }
                    else if (loginMethod == LoginMethod.MultiDevice)
                    {
                        return FindCredentialsTouchLogin();
                    }
                    else if (loginMethod == LoginMethod.QuickReturnTimeout)
                    {
                        // This finder returns null when no quick return device is stored or its
                        // time has passed, and that null goes straight back to the caller.
                        return FindCredentialsQuickReturnTimeout();
                    }
                }
                else
                {
                    // Only an empty string selects hit return; a null PIN goes to
                    // FindCredentialsPinLogin, which rejects it as invalid. Every other PIN is
                    // checked by PIN whatever the login method.
                    if (pin == "" && loginMethod == LoginMethod.HitReturn)
                    {
                        return FindCredentialsHitReturnLogin();
                    }
                    else
                    {
                        return FindCredentialsPinLogin(pin, credUI);
                    }
                }
            }
            // Reached when GateKeeperLogin is not enabled, or when a background request uses a
            // login method that has no background finder.
            return new FindCredentialsResponse()
            {
                Message = "Invalid Authenticator Type",
                ResponseCode = LoginResponseCode.NotInUse,
            };
        }

        /// <summary>
        /// Checks run in a fixed order: empty code, the credential UI connection rules, the access
        /// lock, then the OTP itself, so a locked computer rejects codes without spending a failed
        /// attempt. In the credential UI the userID argument is replaced by the connected user's
        /// ID; elsewhere the caller's userID is used as given.
        /// </summary>
        internal FindCredentialsResponse FindCredentialsByOTPCode(bool credUI, Guid userID, string otpCode)
        {
            // Search for credentials by OTP code
            List<FindCredentialsResponseCredential> response = new List<FindCredentialsResponseCredential>();

            if (string.IsNullOrEmpty(otpCode))
            {
                return new FindCredentialsResponse()
                {
                    Message = Manager.Instance.res_man.GetString(MessageCodes.InvalidPIN.ToString(), Manager.Instance.ci),
                    ResponseCode = LoginResponseCode.CouldNotReadOTP
                };
            }

            // The credential UI only accepts an OTP for a connected user whose connection is
            // marked IsOTP; the IsOTP test depends on this one having excluded a null CurrentUser.
            if (credUI && Manager.Instance.CurrentUser == null)
            {
                return new FindCredentialsResponse()
                {
                    Message = Manager.Instance.res_man.GetString(MessageCodes.NoUserConnected.ToString(), Manager.Instance.ci),
                    ResponseCode = LoginResponseCode.NoConnectedUser
                };
            }

            if (credUI && !Manager.Instance.CurrentUser.IsOTP)
            {
                return new FindCredentialsResponse()
                {
                    Message = Manager.Instance.res_man.GetString(MessageCodes.NoUserConnected.ToString(), Manager.Instance.ci),
                    ResponseCode = LoginResponseCode.NoTouchTime
                };
            }

            if (credUI)
            {
                userID = Manager.Instance.CurrentUser.UserID;
            }

            if (Manager.Instance.CurrentSettings.AccessLockState)
            {
                return new FindCredentialsResponse()
                {
                    Message = "Computer Access is Locked due to multiple failed login attempts",
                    ResponseCode = LoginResponseCode.ExceededMaxUnlockAttempts
                };
            }

            // A wrong code records a LoginFailed event, posts a warning, counts one failed attempt
            // and blocks the thread for one second before answering, so each rejected code takes
            // at least a second.
            if (!Manager.Instance.ValidateOTP(userID, otpCode))
            {
                Manager.Instance.DepositEventManager.DepositEvent(EventType.LoginFailed, new LogDataObject()
                {
                    Message = "Invalid OTP Code"
                });

                Manager.Instance.DepositMessage(new InfoMessage() { Type = "Warning", Time = DateTime.Now, Message = "Failed Login Attempt: Invalid OTP Code" });
                Manager.Instance.FailedLoginManager.IncrementFailedLoginAttempts();
                Log.Warning("OTP Login failed");
                Thread.Sleep(1000);
                return new FindCredentialsResponse()
                {
                    ResponseCode = LoginResponseCode.CouldNotReadOTP,
                    Message = "The OTP code was not correct",
                };
            }

            // Blocks on the async lookup with Result; a user missing at this point gives the User
            // not found answer below.
            GKUser user = Manager.Instance.DBAccessSecure.GetUserAsync((x) => x.ID == userID).Result;
            if (user != null)
            {
                // No device is passed, so every returned credential has DeviceID Guid.Empty and
                // PINExpired false; credUI decides whether OS and domain filtering applies.
                response = ValidCredentialsForNearbyUser(user, null, credUI);
            }
            else
            {
                return new FindCredentialsResponse()
                {
                    Message = "User not found",
                    Help = "Check the email address and try again",
                    ResponseCode = LoginResponseCode.NoCredentialsMatched
                };
            }

            // A correct code for a user with no usable credentials on this host still fails, but
            // without counting a failed attempt.
            if (response.Count == 0)
            {
                Log.Warning("Login failed - no valid credentials");
                return new FindCredentialsResponse()
                {
                    Message = Manager.Instance.res_man.GetString(MessageCodes.NoCredentialsFound.ToString(), Manager.Instance.ci),
                    Help = Manager.Instance.res_man.GetString(MessageCodes.PleaseCheckServerConnection.ToString(), Manager.Instance.ci),
                    ResponseCode = LoginResponseCode.NoCredentialsMatched
                };
            }

            // The counter is cleared only once credentials are found, so a correct code alone does
            // not reset failed attempts.
            Manager.Instance.FailedLoginManager.ClearFailedLoginAttempts();
            Log.Information("FindCredentialsOTPLogin FoundCredentials");

            FindCredentialsResponse ret = new FindCredentialsResponse();
            ret.Credentials = response;
            return ret;
        }

        /// <summary>
        /// Smart card PIN check against the card last read over NFC, with no login method or
        /// credential UI handling. The PIN hash must match at least one device and one of those
        /// must be the last NFC card with type SmartCard; both failures share one path that counts
        /// a failed attempt.
        /// </summary>
        internal FindCredentialsResponse FindCredentialsSmartCard(string pin)
        {
            if (Manager.Instance.CurrentSettings.AccessLockState)
            {
                return new FindCredentialsResponse()
                {
                    Message = "Computer Access is Locked due to multiple failed login attempts",
                    ResponseCode = LoginResponseCode.ExceededMaxUnlockAttempts
                };
            }

            // Whenever any device matches, the Any test below dereferences
            // Manager.Instance.lastNFCDevice, so a card must have been read by then.
            List<GKDevice> validDevices = ValidDevicesPinHashMatch(pin);

            if (validDevices.Count == 0 ||
                !validDevices.Any(x => x.DeviceID == Manager.Instance.lastNFCDevice.DeviceID && x.Type == DeviceType.SmartCard))
            {
                Manager.Instance.DepositEventManager.DepositEvent(EventType.LoginFailed, new LogDataObject()
                {
                    Message = "Invalid Smartcard PIN"
                });

                Manager.Instance.DepositMessage(new InfoMessage() { Type = "Warning", Time = DateTime.Now, Message = "Failed Login Attempt: Invalid Smartcard PIN" });
                Manager.Instance.FailedLoginManager.IncrementFailedLoginAttempts();
                Log.Warning("PIN login failed - no devices in db with matching PIN");
                Thread.Sleep(1000);
                return new FindCredentialsResponse()
                {
                    Message = Manager.Instance.res_man.GetString(MessageCodes.InvalidPIN.ToString(), Manager.Instance.ci),
                    Help = Manager.Instance.res_man.GetString(MessageCodes.PleaseCheckYourPINandRetry.ToString(), Manager.Instance.ci),
                    ResponseCode = LoginResponseCode.NoDeviceWithMatchingPIN
                };
            }

            // The card record is reloaded by device ID and type, and its owner is then loaded
            // through the GKUser reference on that record.
            GKDevice activeDevice = Manager.Instance.DBAccessSecure.GetDeviceAsync((x) => x.DeviceID == Manager.Instance.lastNFCDevice.DeviceID && x.Type == DeviceType.SmartCard).Result;

            List<FindCredentialsResponseCredential> ret = new List<FindCredentialsResponseCredential>();
            GKUser user = Manager.Instance.DBAccessSecure.GetUserAsync((x) => x.ID == activeDevice.GKUser.ID).Result;
            if (user != null)
            {
                // credUI keeps its default false, so the credentials are filtered by host OS and
                // by Domain equal to the machine name.
                ret = ValidCredentialsForNearbyUser(user, activeDevice);
            }

            // If the card's owner is not found, ret stays empty and the answer is
            // NoCredentialsMatched.
            if (ret.Count == 0)
            {
                if (pin != null)
                {
                    Log.Warning("Login failed - no valid credentials");
                }
                return new FindCredentialsResponse()
                {
                    Message = Manager.Instance.res_man.GetString(MessageCodes.NoCredentialsFound.ToString(), Manager.Instance.ci),
                    Help = Manager.Instance.res_man.GetString(MessageCodes.PleaseCheckServerConnection.ToString(), Manager.Instance.ci),
                    ResponseCode = LoginResponseCode.NoCredentialsMatched
                };
            }

            // Success clears the failed attempt counter; a found card with no usable credentials
            // leaves it unchanged.
            Manager.Instance.FailedLoginManager.ClearFailedLoginAttempts();
            Log.Information("FindCredentialsSmartCard FoundCredentials");

            FindCredentialsResponse response = new FindCredentialsResponse();
            response.Credentials = ret;
            return response;
        }

        /// <summary>
        /// Find credentials for a smartcard using the entered PIN
        /// </summary>
        /// <param name="pin">optional PIN associated with credentials</param>
        /// <returns>list of credentials</returns>
        internal FindCredentialsResponse FindCredentialsSmartCard(string pin, bool credUI)
        {
            // Validation order: disabled login, access lock, empty PIN, PIN hash match, then the
            // card choice. Only a PIN that matches no device at all counts a failed attempt; a PIN
            // that matches some device but not the card in use returns without touching the
            // counter.
            LoginMethod loginMethod = Manager.Instance.ActiveLoginMethod;
            List<FindCredentialsResponseCredential> response = new List<FindCredentialsResponseCredential>();
            GKDevice activeDevice = null;

            if (loginMethod == LoginMethod.DisableLogin)
            {
                return new FindCredentialsResponse()
                {
                    Message = "GateKeeper login is disabled",
                    ResponseCode = LoginResponseCode.NotInUse,
                };
            }

            if (Manager.Instance.CurrentSettings.AccessLockState)
            {
                return new FindCredentialsResponse()
                {
                    Message = "Computer Access is Locked due to multiple failed login attempts",
                    ResponseCode = LoginResponseCode.ExceededMaxUnlockAttempts
                };
            }

            // An empty PIN answers CouldNotReadPIN with no message and no failed attempt.
            if (string.IsNullOrEmpty(pin))
            {
                return new FindCredentialsResponse()
                {
                    ResponseCode = LoginResponseCode.CouldNotReadPIN
                };
            }

            // All devices of any type sharing this PIN hash are returned; the card choice below
            // picks among them.
            List<GKDevice> validDevices = ValidDevicesPinHashMatch(pin);

            if (validDevices.Count == 0)
            {
                Manager.Instance.DepositEventManager.DepositEvent(EventType.LoginFailed, new LogDataObject()
                {
                    Message = "No token exists for this PIN"
                });

                Manager.Instance.DepositMessage(new InfoMessage() { Type = "Warning", Time = DateTime.Now, Message = "Failed Login Attempt: No token exists for this PIN" });
                Manager.Instance.FailedLoginManager.IncrementFailedLoginAttempts();
                Log.Warning("PIN login failed - no devices in db with matching PIN");
                Thread.Sleep(1000);
                return new FindCredentialsResponse()
                {
                    Message = Manager.Instance.res_man.GetString(MessageCodes.InvalidPIN.ToString(), Manager.Instance.ci),
                    Help = Manager.Instance.res_man.GetString(MessageCodes.PleaseCheckYourPINandRetry.ToString(), Manager.Instance.ci),
                    ResponseCode = LoginResponseCode.NoDeviceWithMatchingPIN
                };
            }

            // The card that counts depends on the caller: in the credential UI it is the connected
            // user's device identifier, otherwise the card last read over NFC. In both cases that
            // device must be among the PIN-matched devices and have type SmartCard.
            if (credUI)
            {
                if (Manager.Instance.UserConnected)
                {
                    // Example: the PIN matches a BLE token and a smart card, and the connected
                    // user's identifier is the token's; the SmartCard type test rejects it,
                    // activeDeviceID is null and the answer is NoTouchTime.
                    string activeDeviceID = validDevices.FirstOrDefault(x => x.DeviceID == Manager.Instance.CurrentUser.DeviceIdentifier && x.Type == DeviceType.SmartCard)?.DeviceID;
                    if (string.IsNullOrEmpty(activeDeviceID))
                    {
                        return new FindCredentialsResponse()
                        {
                            Message = Manager.Instance.res_man.GetString(MessageCodes.InvalidPIN.ToString(), Manager.Instance.ci),
                            Help = Manager.Instance.res_man.GetString(MessageCodes.PleaseCheckYourPINandRetry.ToString(), Manager.Instance.ci),
                            ResponseCode = LoginResponseCode.NoTouchTime
                        };
                    }

                    // Reloads the chosen card by ID and type; a null result is handled after both
                    // branches.
                    activeDevice = Manager.Instance.DBAccessSecure.GetDeviceAsync((x) => x.DeviceID == activeDeviceID && x.Type == DeviceType.SmartCard).Result;

                }
                else
                {
                    return new FindCredentialsResponse()
                    {
                        Message = Manager.Instance.res_man.GetString(MessageCodes.NoUserConnected.ToString(), Manager.Instance.ci),
                        Help = Manager.Instance.res_man.GetString(MessageCodes.PleaseTouchYourCard.ToString(), Manager.Instance.ci),
                        ResponseCode = LoginResponseCode.NoConnectedUser
                    };
                }
            }
            else
            {
                // lastNFCDevice is dereferenced here, so outside the credential UI a card must
                // have been read before a PIN arrives.
                string activeDeviceID = validDevices.FirstOrDefault(x => x.DeviceID == Manager.Instance.lastNFCDevice.DeviceID && x.Type == DeviceType.SmartCard)?.DeviceID;
                if (string.IsNullOrEmpty(activeDeviceID))
                {
                    return new FindCredentialsResponse()
                    {
                        Message = Manager.Instance.res_man.GetString(MessageCodes.InvalidPIN.ToString(), Manager.Instance.ci),
                        Help = Manager.Instance.res_man.GetString(MessageCodes.PleaseCheckYourPINandRetry.ToString(), Manager.Instance.ci),
                        ResponseCode = LoginResponseCode.NoNearbyDeviceWithMatchingPIN
                    };
                }
                activeDevice = Manager.Instance.DBAccessSecure.GetDeviceAsync((x) => x.DeviceID == activeDeviceID && x.Type == DeviceType.SmartCard).Result;
            }

            // Only reached if the device matched by ID and type a moment ago is not found again on
            // reload.
            if (activeDevice == null)
            {
                if (pin != null)
                {
                    Log.Warning("Login failed - no valid credentials");
                }
                return new FindCredentialsResponse()
                {
                    Message = Manager.Instance.res_man.GetString(MessageCodes.InvalidPIN.ToString(), Manager.Instance.ci),
                    Help = Manager.Instance.res_man.GetString(MessageCodes.PleaseCheckYourPINandRetry.ToString(), Manager.Instance.ci),
                    ResponseCode = LoginResponseCode.NoNearbyDeviceWithMatchingPIN
                };
            }

            // The owner is loaded through the card's GKUser reference and handed on to the
            // credential builder.
            GKUser user = Manager.Instance.DBAccessSecure.GetUserAsync((x) => x.ID == activeDevice.GKUser.ID).Result;
            

            // credUI is forwarded: in the credential UI every GateKeeper, AD and Linux credential
            // is returned unfiltered, otherwise OS and domain filtering applies.
            response = ValidCredentialsForNearbyUser(user, activeDevice, credUI);
            if (response.Count == 0)
            {
                Log.Warning("Login failed - no valid credentials");
                return new FindCredentialsResponse()
                {
                    Message = Manager.Instance.res_man.GetString(MessageCodes.NoCredentialsFound.ToString(), Manager.Instance.ci),
                    Help = Manager.Instance.res_man.GetString(MessageCodes.PleaseCheckServerConnection.ToString(), Manager.Instance.ci),
                    ResponseCode = LoginResponseCode.NoCredentialsMatched
                };
            }

            // Only this successful end clears the failed attempt counter.
            Manager.Instance.FailedLoginManager.ClearFailedLoginAttempts();
            Log.Information("FindCredentialsSmartCard FoundCredentials");

            FindCredentialsResponse ret = new FindCredentialsResponse();
            ret.Credentials = response;
            return ret;
        }

        /// <summary>
        /// Background check for a freshly scanned smart card. Null means there is nothing to act
        /// on: the request comes from the credential UI, no card was read, the read is 5 seconds
        /// old or more, or the card or its owner has no database record. The lock is only checked
        /// once card and owner are known.
        /// </summary>
        internal FindCredentialsResponse FindSmartCard(bool background, bool credUI)
        {
            LoginMethod loginMethod = Manager.Instance.ActiveLoginMethod;

            if (credUI)
            {
                return null;
            }

            FindCredentialsResponse response = new FindCredentialsResponse();
            GKDevice activeDevice = null;
            if (Manager.Instance.lastNFCDevice != null)
            {
                // Example: a card read 3 seconds ago is looked up; one read 6 seconds ago makes
                // the method return null.
                if ((DateTime.Now - Manager.Instance.lastNFCDevice.LastScanned).TotalSeconds < MAX_FIND_CREDS_TIME)
                {
                    activeDevice = Manager.Instance.DBAccessSecure.GetDeviceAsync((x) => x.DeviceID == Manager.Instance.lastNFCDevice.DeviceID && x.Type == DeviceType.SmartCard).Result;
                }
                else
                {
                    return null;
                }
            }
            else
            {
                return null;
            }

            if (activeDevice == null)
            {
                return null;
            }

            GKUser user = Manager.Instance.DBAccessSecure.GetUserAsync((x) => x.ID == activeDevice.GKUser.ID).Result;
            if (user == null)
            {
                return null;
            }

            // A locked computer still reports the lock only for a recognised card; unknown cards
            // return null before this point.
            if (Manager.Instance.CurrentSettings.AccessLockState)
            {
                return new FindCredentialsResponse()
                {
                    Message = "Computer Access is Locked due to multiple failed login attempts",
                    ResponseCode = LoginResponseCode.ExceededMaxUnlockAttempts
                };
            }

            // Outside MultiDevice a card read is not enough on its own: the answer is
            // CouldNotReadPIN with the owner's name in Message and no credentials attached.
            if (loginMethod != LoginMethod.MultiDevice)
            {
                return new FindCredentialsResponse()
                {
                    ResponseCode = LoginResponseCode.CouldNotReadPIN,
                    Message = user.Name,
                };
            }

            // Under MultiDevice the card read alone yields credentials; credUI is false here
            // because of the early return above.
            List<FindCredentialsResponseCredential> ret = ValidCredentialsForNearbyUser(user, activeDevice, credUI);
            if (ret.Count == 0)
            {
                Log.Warning("Login failed - no valid credentials");
                return new FindCredentialsResponse()
                {
                    Message = Manager.Instance.res_man.GetString(MessageCodes.NoCredentialsFound.ToString(), Manager.Instance.ci),
                    Help = Manager.Instance.res_man.GetString(MessageCodes.PleaseCheckServerConnection.ToString(), Manager.Instance.ci),
                    ResponseCode = LoginResponseCode.NoCredentialsMatched,
                };
            }

            // Success clears the failed attempt counter even though no PIN was entered.
            Manager.Instance.FailedLoginManager.ClearFailedLoginAttempts();
            Log.Information("FindSmartCard FoundCredentials");

            response = new FindCredentialsResponse();
            response.Credentials = ret;
            return response;
        }

        /// <summary>
        /// Lists who is touching, for a controller. Every active adapter is asked, for each device
        /// type, for keys seen in the last 6 seconds at the touch level; keys are merged into a set
        /// and each key with a device record and owner becomes an entry with UserID, DeviceID and
        /// DisplayName. No credential or password is filled in, and neither the lock state nor the
        /// failed login counter is consulted.
        /// </summary>
        internal FindCredentialsResponse FindTouchingUsersForController()
        {
            HashSet<string> devices = new HashSet<string>();

            // get all devices that are touching within the last 6 seconds with a level of at least the touch sensitivity level
            foreach (IBLEAdapter ble in Manager.Instance.BLE.FindAllActiveAdapters())
            {
                foreach (DeviceType type in (DeviceType[])Enum.GetValues(typeof(DeviceType)))
                {
                    // The set removes a key reported by several adapters or device type clients.
                    foreach (string key in Manager.Instance.aiClients[(ble, type)].GetTouchingKeys(DateTime.Now - TimeSpan.FromSeconds(6), TOUCH_SENSITIVITY_LEVEL))
                    {
                        devices.Add(key);
                    }
                }
            }

            FindCredentialsResponse ret = new FindCredentialsResponse();

            List<(GKUser, GKDevice)?> touchingUsers = new List<(GKUser, GKDevice)?>();

            foreach (string key in devices)
            {
                // One device query and one user query per touching key; keys with no record are
                // skipped.
                GKDevice device = Manager.Instance.DBAccessSecure.GetDeviceAsync((x) => x.DeviceID == key).Result;
                if (device != null)
                {
                    GKUser user = Manager.Instance.DBAccessSecure.GetUserAsync((x) => x.ID == device.GKUser.ID).Result;
                    if (user != null)
                    {
                        if (touchingUsers.Find(x => x.Value.Item1.ID == user.ID) == null)
                        {
                            ret.Credentials.Add(new FindCredentialsResponseCredential()
                            {
                                UserID = user.ID,
                                DeviceID = device.ID,
                                DisplayName = user.Name
                            });
                        }
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Fingerprint identification for a controller. A fingerprint captured under 4 seconds ago
        /// is compared against every stored fingerprint template, the matched device is mapped to
        /// its owner, and one entry is added per usable credential, carrying IDs and display name
        /// but no NetworkCredential. With no recent fingerprint or no match nothing is added.
        /// </summary>
        internal FindCredentialsResponse FindFingerprintCredentialsForController()
        {
            HashSet<string> fingerprintDeviceIDList = new HashSet<string>(); // stores nearby fingerprint devices
            if (Manager.Instance.lastFingerprint != null)
            {
                if ((DateTime.Now - Manager.Instance.lastFingerprintTime).TotalSeconds < 4)
                {
                    Log.Information("FindFingerprintCredentials: Matching fingerprints...");
                    // All fingerprint devices are loaded, whoever owns them, so the comparison
                    // runs against every enrolled template.
                    IEnumerable<GKDevice> fingerprintDevice = Manager.Instance.DBAccessSecure.GetDevicesAsync((x) => x.Type == DeviceType.Fingerprint).Result;
                    Log.Information($"Found {fingerprintDevice.Count()} templates");

                    List<Fmd> templates = new List<Fmd>();
                    foreach (GKDevice deviceInfo in fingerprintDevice)
                    {
                        // Each fingerprint device keeps its template as ASCII XML in SecureKey.
                        // Templates are added in the order fingerprintDevice enumerates, which is
                        // what lets a match index be mapped back to a device below.
                        templates.Add(Fmd.DeserializeXml(Encoding.ASCII.GetString(deviceInfo.SecureKey)));
                    }

                    const int PROBABILITY_ONE = 0x7fffffff;
                    // The threshold argument is PROBABILITY_ONE / 100000, which is 21474 after
                    // integer division.
                    IdentifyResult result = Comparison.Identify(Manager.Instance.lastFingerprint, 0, templates, PROBABILITY_ONE / 100000, 1);
                    if (result.ResultCode == Constants.ResultCode.DP_SUCCESS)
                    {
                        // Indexes[0][0] is used as a position in templates; Skip on
                        // fingerprintDevice by that count reaches the device the template came
                        // from, so at most one device ID is added.
                        if (result.Indexes.Length > 0 && result.Indexes[0].Length > 0)
                        {
                            // find the first fingerprint reader
                            fingerprintDeviceIDList.Add(fingerprintDevice.Skip(result.Indexes[0][0]).FirstOrDefault().DeviceID);
                            Log.Information("FindFingerprintCredentials: Matching succeeded.");
                        }
                    }
                    else
                    {
                        // A failed comparison is only logged; the ID set stays empty and the loops
                        // below add nothing.
                        Log.Error("Matching failed");
                    }
                }
            }
            
            FindCredentialsResponse ret = new FindCredentialsResponse();

            List<(GKUser, GKDevice)?> fingerprintUsers = new List<(GKUser, GKDevice)?>();

            foreach (string key in fingerprintDeviceIDList)
            {
                GKDevice device = Manager.Instance.DBAccessSecure.GetDeviceAsync((x) => x.DeviceID == key).Result;
                if (device != null)
                {
                    GKUser user = Manager.Instance.DBAccessSecure.GetUserAsync((x) => x.ID == device.GKUser.ID).Result;
                    if (user != null)
                    {
                        if (fingerprintUsers.Find(x => x.Value.Item1.ID == user.ID) == null)
                        {
                            foreach (GKCredential cred in user.Credentials)
                            {
                                bool addCred = false;
                                // Usability rule here: GateKeeper credentials always, AD only on
                                // Windows with Domain equal to the machine name, and Linux on a
                                // Linux host with no domain test.
                                if (cred.Type == CredentialType.GateKeeper)
                                {
                                    addCred = true;
                                }
                                else if (cred.Type == CredentialType.AD && Manager.Instance.Native.OSType == OSType.Windows && cred.Domain == Environment.MachineName)
                                {
                                    addCred = true;
                                }
                                else if (cred.Type == CredentialType.Linux && Manager.Instance.Native.OSType == OSType.Linux)
                                {
                                    addCred = true;
                                }

                                if (addCred)
                                {
                                    ret.Credentials.Add(new FindCredentialsResponseCredential()
                                    {
                                        UserID = user.ID,
                                        DeviceID = device.ID,
                                        CredentialID = cred.ID,
                                        DisplayName = user.Name
                                    });
                                }
                            }
                        }
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Same fingerprint identification as FindFingerprintCredentialsForController, but adds at
        /// most one entry, for the matched user, with CredentialID Guid.Empty, so the controller
        /// learns who matched without receiving any credential.
        /// </summary>
        internal FindCredentialsResponse FindFingerprintUsersForController()
        {
            HashSet<string> fingerprintDeviceIDList = new HashSet<string>(); // stores nearby fingerprint devices
            if (Manager.Instance.lastFingerprint != null)
            {
                if ((DateTime.Now - Manager.Instance.lastFingerprintTime).TotalSeconds < 4)
                {
                    Log.Information("FindFingerprintUsers: Matching fingerprints...");
                    IEnumerable<GKDevice> fingerprintDevice = Manager.Instance.DBAccessSecure.GetDevicesAsync((x) => x.Type == DeviceType.Fingerprint).Result;
                    Log.Information($"Found {fingerprintDevice.Count()} templates");

                    List<Fmd> templates = new List<Fmd>();
                    foreach (GKDevice deviceInfo in fingerprintDevice)
                    {
                        templates.Add(Fmd.DeserializeXml(Encoding.ASCII.GetString(deviceInfo.SecureKey)));
                    }

                    const int PROBABILITY_ONE = 0x7fffffff;
                    // Same threshold as elsewhere: 21474 after integer division.
                    IdentifyResult result = Comparison.Identify(Manager.Instance.lastFingerprint, 0, templates, PROBABILITY_ONE / 100000, 1);
                    if (result.ResultCode == Constants.ResultCode.DP_SUCCESS)
                    {
                        if (result.Indexes.Length > 0 && result.Indexes[0].Length > 0)
                        {
                            // find the first fingerprint reader
                            fingerprintDeviceIDList.Add(fingerprintDevice.Skip(result.Indexes[0][0]).FirstOrDefault().DeviceID);
                            Log.Information("FindFingerprintUsers: Matching succeeded.");
                        }
                    }
                    else
                    {
                        Log.Error("Matching failed");
                    }
                }
            }

            FindCredentialsResponse ret = new FindCredentialsResponse();

            List<(GKUser, GKDevice)?> fingerprintUsers = new List<(GKUser, GKDevice)?>();

            foreach (string key in fingerprintDeviceIDList)
            {
                GKDevice device = Manager.Instance.DBAccessSecure.GetDeviceAsync((x) => x.DeviceID == key).Result;
                if (device != null)
                {
                    GKUser user = Manager.Instance.DBAccessSecure.GetUserAsync((x) => x.ID == device.GKUser.ID).Result;
                    if (user != null)
                    {
                        if (fingerprintUsers.Find(x => x.Value.Item1.ID == user.ID) == null)
                        {
                            // DeviceID is the database record ID, not the DeviceID string used for
                            // the lookup.
                            ret.Credentials.Add(new FindCredentialsResponseCredential()
                            {
                                UserID = user.ID,
                                DeviceID = device.ID,
                                CredentialID = Guid.Empty,
                                DisplayName = user.Name
                            });
                        }
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Controllers get the full PIN login path outside the credential UI, including the lock
        /// check, the failed attempt counter and the proximity poll of up to 5 seconds.
        /// </summary>
        internal FindCredentialsResponse FindCredentialsForControllers(string pin)
        {
            return FindCredentialsPinLogin(pin, false);
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Auto login: no PIN; a registered device in range with enough unlock probability logs its
        /// owner in. It waits UnlockDelay seconds after the last lock, collects keys seen within 6
        /// seconds above UnlockSensitivity from every adapter and type, keeps those not needing a
        /// PIN, drops IDs with no database record, pairs the rest with users and builds credentials
        /// with host filtering.
        /// </summary>
        private FindCredentialsResponse FindCredentialsAutoLogin()
        {
            HashSet<string> nearbyDevices = new HashSet<string>(); // stores nearby devices

            // Example: with UnlockDelay 10 and the screen locked 4 seconds ago, 4 < 10 and the
            // answer is TryAgain; from 10 seconds after the lock the search runs.
            if ((DateTime.Now - Manager.Instance.LastLockTime).TotalSeconds < Manager.Instance.CurrentSettings.UnlockDelay)
            {
                return new FindCredentialsResponse()
                {
                    Message = "Not ready for auto-login",
                    ResponseCode = LoginResponseCode.TryAgain
                };
            }
            // build a list of nearby devices
            foreach (IBLEAdapter ble in Manager.Instance.BLE.FindAllActiveAdapters())
            {
                foreach (DeviceType type in (DeviceType[])Enum.GetValues(typeof(DeviceType)))
                {

                    // Each item is a (key, double) pair; only the key, Item1, is used below.
                    foreach ((string, double) d in Manager.Instance.aiClients[(ble, type)].GetHighestProbabilityKeys(DateTime.Now - TimeSpan.FromSeconds(LOGIN_LAST_SEEN_THRESH), Manager.Instance.CurrentSettings.UnlockSensitivity))
                    {
                        // get device with unlock probability > unlocksetting
                        if (Manager.Instance.CurrentSettings.PINRequiredTimeout <= 0 ||
                            (Manager.Instance.PINRequiredTimeouts.TryGetValue(d.Item1, out DateTime expiryTime) &&
                            expiryTime > DateTime.Now))
                        {
                            // A device qualifies when PIN timeouts are off (PINRequiredTimeout 0
                            // or less), or when it has a PINRequiredTimeouts entry still in the
                            // future. Example: with timeouts on and an entry expiring in two
                            // minutes the device counts; with no entry, or one that has passed, it
                            // is left out.
                            nearbyDevices.Add(d.Item1);
                        }
                    }
                }
            }

            // Both empty checks give the same DeviceNotInRange answer, whether nothing was seen or
            // nothing seen is registered.
            if (nearbyDevices.Count == 0)
            {
                return new FindCredentialsResponse()
                {
                    Message = Manager.Instance.res_man.GetString(MessageCodes.DeviceNotInRange.ToString(), Manager.Instance.ci),
                    Help = Manager.Instance.res_man.GetString(MessageCodes.PleaseMoveCloser.ToString(), Manager.Instance.ci),
                    ResponseCode = LoginResponseCode.NoNearbyDevices,
                };
            }

            // filter out devices that aren't in the DB
            nearbyDevices = DevicesExistInDatabase(nearbyDevices);

            if (nearbyDevices.Count == 0)
            {
                return new FindCredentialsResponse()
                {
                    Message = Manager.Instance.res_man.GetString(MessageCodes.DeviceNotInRange.ToString(), Manager.Instance.ci),
                    Help = Manager.Instance.res_man.GetString(MessageCodes.PleaseMoveCloser.ToString(), Manager.Instance.ci),
                    ResponseCode = LoginResponseCode.NoNearbyDevices,
                };
            }

            // find matching users and their cred ids
            List<(GKUser, GKDevice)?> foundUsers = ValidUsersForNearbyDevices(nearbyDevices);


            // credUI takes its default false, so host filtering applies; a kiosk install instead
            // gets one computer account entry per user.
            List<FindCredentialsResponseCredential> ret = ValidCredentialsForNearbyUsers(foundUsers);
            if (ret.Count == 0)
            {
                return new FindCredentialsResponse()
                {
                    Message = Manager.Instance.res_man.GetString(MessageCodes.NoCredentialsFound.ToString(), Manager.Instance.ci),
                    Help = Manager.Instance.res_man.GetString(MessageCodes.PleaseCheckServerConnection.ToString(), Manager.Instance.ci),
                    ResponseCode = LoginResponseCode.NoCredentialsMatched
                };
            }

            // Success clears the failed attempt counter without any PIN having been entered.
            Manager.Instance.FailedLoginManager.ClearFailedLoginAttempts();
            Log.Information("FindCredentialsAutoLogin FoundCredentials");
            return new FindCredentialsResponse()
            {
                Credentials = ret
            };
        }

        /// <summary>
        /// Quick return: only the device stored in quickUnlockDevice is considered, and only until
        /// quickUnlockTime. Null, not a response, is returned when none is stored or the time has
        /// passed. The device counts if any adapter and type reports an unlock probability strictly
        /// above UnlockSensitivity; recency and PIN timeouts are not checked here.
        /// </summary>
        private FindCredentialsResponse FindCredentialsQuickReturnTimeout()
        {
            HashSet<string> nearbyDevices = new HashSet<string>();

            if(string.IsNullOrEmpty(Manager.Instance.quickUnlockDevice) || Manager.Instance.quickUnlockTime < DateTime.Now)
            {
                return null;
            }
            
            foreach (IBLEAdapter ble in Manager.Instance.BLE.FindAllActiveAdapters())
            {
                foreach (DeviceType type in (DeviceType[])Enum.GetValues(typeof(DeviceType)))
                {

                    double? up = Manager.Instance.aiClients[(ble, type)].GetUnlockProbability(Manager.Instance.quickUnlockDevice);
                    // Example: with UnlockSensitivity 0.6 a reported 0.6 fails the strict test and
                    // 0.61 passes; a null probability is skipped.
                    if (up != null && up > Manager.Instance.CurrentSettings.UnlockSensitivity)
                    {
                        // The same ID is added for every client that passes it; the set keeps one
                        // copy.
                        nearbyDevices.Add(Manager.Instance.quickUnlockDevice);
                    }
                }
            }

            if (nearbyDevices.Count == 0)
            {
                return new FindCredentialsResponse()
                {
                    Message = Manager.Instance.res_man.GetString(MessageCodes.DeviceNotInRange.ToString(), Manager.Instance.ci),
                    Help = Manager.Instance.res_man.GetString(MessageCodes.PleaseMoveCloser.ToString(), Manager.Instance.ci),
                    ResponseCode = LoginResponseCode.NoNearbyDevices,
                };
            }

            // find matching users and their cred ids
            List<(GKUser, GKDevice)?> foundUsers = ValidUsersForNearbyDevices(nearbyDevices);


            // No DevicesExistInDatabase step here; ValidUsersForNearbyDevices skips an ID that has
            // no device record.
            List<FindCredentialsResponseCredential> ret = ValidCredentialsForNearbyUsers(foundUsers);
            if (ret.Count == 0)
            {
                return new FindCredentialsResponse()
                {
                    Message = Manager.Instance.res_man.GetString(MessageCodes.NoCredentialsFound.ToString(), Manager.Instance.ci),
                    Help = Manager.Instance.res_man.GetString(MessageCodes.PleaseCheckServerConnection.ToString(), Manager.Instance.ci),
                    ResponseCode = LoginResponseCode.NoCredentialsMatched
                };
            }

            Manager.Instance.FailedLoginManager.ClearFailedLoginAttempts();
            Log.Information("FindCredentialsQuickReturnTimeout FoundCredentials");
            return new FindCredentialsResponse()
            {
                Credentials = ret
            };
        }

        /// <summary>
        /// Hit return: after an empty PIN, samples every adapter and type 12 times with 250 ms
        /// pauses, about 3 seconds plus query time, and uses the union of qualifying keys. A device
        /// seen in any one sample counts, and each sample looks back 6 seconds from its own time.
        /// The remaining steps match auto login, without the unlock delay check.
        /// </summary>
        private FindCredentialsResponse FindCredentialsHitReturnLogin()
        {
            HashSet<string> nearbyDevices = new HashSet<string>(); // stores nearby devices

            for (int i = 0; i < 12; i++)
            {
                // build a list of nearby devices
                foreach (IBLEAdapter ble in Manager.Instance.BLE.FindAllActiveAdapters())
                {
                    foreach (DeviceType type in (DeviceType[])Enum.GetValues(typeof(DeviceType)))
                    {
                        foreach ((string, double) d in Manager.Instance.aiClients[(ble, type)].GetHighestProbabilityKeys(DateTime.Now - TimeSpan.FromSeconds(LOGIN_LAST_SEEN_THRESH), Manager.Instance.CurrentSettings.UnlockSensitivity))
                        {
                            // get device with unlock probability > unlocksetting
                            if (Manager.Instance.CurrentSettings.PINRequiredTimeout <= 0 ||
                                (Manager.Instance.PINRequiredTimeouts.TryGetValue(d.Item1, out DateTime expiryTime) &&
                                expiryTime > DateTime.Now))
                            {
                                nearbyDevices.Add(d.Item1);
                            }
                        }
                    }
                }
                // The pause follows every sample, including the last, so the call always takes at
                // least 12 × 250 ms = 3 seconds.
                Thread.Sleep(250);
            }

            if (nearbyDevices.Count == 0)
            {
                return new FindCredentialsResponse()
                {
                    Message = Manager.Instance.res_man.GetString(MessageCodes.DeviceNotInRange.ToString(), Manager.Instance.ci),
                    Help = Manager.Instance.res_man.GetString(MessageCodes.PleaseMoveCloser.ToString(), Manager.Instance.ci),
                    ResponseCode = LoginResponseCode.NoNearbyDevices,
                };
            }

            // filter out devices that aren't in the DB
            nearbyDevices = DevicesExistInDatabase(nearbyDevices);

            if (nearbyDevices.Count == 0)
            {
                return new FindCredentialsResponse()
                {
                    Message = Manager.Instance.res_man.GetString(MessageCodes.DeviceNotInRange.ToString(), Manager.Instance.ci),
                    Help = Manager.Instance.res_man.GetString(MessageCodes.PleaseMoveCloser.ToString(), Manager.Instance.ci),
                    ResponseCode = LoginResponseCode.NoNearbyDevices,
                };
            }

            // find matching users and their cred ids
            List<(GKUser, GKDevice)?> foundUsers = ValidUsersForNearbyDevices(nearbyDevices);


            List<FindCredentialsResponseCredential> ret = ValidCredentialsForNearbyUsers(foundUsers);
            if (ret.Count == 0)
            {
                return new FindCredentialsResponse()
                {
                    Message = Manager.Instance.res_man.GetString(MessageCodes.NoCredentialsFound.ToString(), Manager.Instance.ci),
                    Help = Manager.Instance.res_man.GetString(MessageCodes.PleaseCheckServerConnection.ToString(), Manager.Instance.ci),
                    ResponseCode = LoginResponseCode.NoCredentialsMatched
                };
            }

            Manager.Instance.FailedLoginManager.ClearFailedLoginAttempts();
            Log.Information("FindCredentialsHitReturnLogin FoundCredentials");
            return new FindCredentialsResponse()
            {
                Credentials = ret
            };
        }

        /// <summary>
        /// PIN login with proximity: the PIN hash must match a stored device and that device must
        /// also be near enough. Checks run as empty PIN, access lock, credential UI connection,
        /// scanning availability, hash match, proximity, credential UI narrowing, then users and
        /// credentials. A PIN matching no device and a matched device out of range both record a
        /// LoginFailed event; only the first counts a failed attempt.
        /// </summary>
        private FindCredentialsResponse FindCredentialsPinLogin(string pin, bool credUI)
        {
            if (string.IsNullOrEmpty(pin))
            {
                return new FindCredentialsResponse()
                {
                    Message = Manager.Instance.res_man.GetString(MessageCodes.InvalidPIN.ToString(), Manager.Instance.ci),
                    Help = Manager.Instance.res_man.GetString(MessageCodes.PleaseCheckYourPINandRetry.ToString(), Manager.Instance.ci),
                    ResponseCode = LoginResponseCode.NoDeviceWithMatchingPIN
                };
            }

            if (Manager.Instance.CurrentSettings.AccessLockState)
            {
                return new FindCredentialsResponse()
                {
                    Message = "Computer Access is Locked due to multiple failed login attempts",
                    ResponseCode = LoginResponseCode.ExceededMaxUnlockAttempts
                };
            }

            if (credUI && Manager.Instance.CurrentUser == null)
            {
                return new FindCredentialsResponse()
                {
                    Message = Manager.Instance.res_man.GetString(MessageCodes.NoUserConnected.ToString(), Manager.Instance.ci),
                    Help = Manager.Instance.res_man.GetString(MessageCodes.PleaseTouchYourCard.ToString(), Manager.Instance.ci),
                    ResponseCode = LoginResponseCode.NoConnectedUser
                };
            }

            // if we can't scan and no external BLE devices, fail
            if (!Manager.Instance.IsScanning && Manager.Instance.BLEAdaptersList.Count() == 0)
            {
                // This fails only when there is neither local scanning nor any external adapter.
                // With adapters present but IsScanning false, the proximity poll below is skipped,
                // nearbyDevices stays empty with the flags at Good, and the request ends as
                // Matching token not in range.
                Log.Warning("PIN login failed - BLE not scanning");
                return new FindCredentialsResponse()
                {
                    Message = Manager.Instance.res_man.GetString(MessageCodes.BluetoothNotReady.ToString(), Manager.Instance.ci),
                    Help = Manager.Instance.res_man.GetString(MessageCodes.PleaseEnableTheBluetoothFeature.ToString(), Manager.Instance.ci),
                    ResponseCode = LoginResponseCode.BluetoothNotReady,
                };
            }

            // get the list of devices that have a matching pin
            HashSet<string> nearbyDevices = new HashSet<string>(); // stores nearby devices
            List<GKDevice> validDevices = ValidDevicesPinHashMatch(pin);

            if (validDevices.Count == 0)
            {
                Manager.Instance.DepositEventManager.DepositEvent(EventType.LoginFailed, new LogDataObject()
                {
                    Message = "No token exists for this PIN"
                });

                Manager.Instance.DepositMessage(new InfoMessage() { Type = "Warning", Time = DateTime.Now, Message = "Failed Login Attempt: No token exists for this PIN" });
                Manager.Instance.FailedLoginManager.IncrementFailedLoginAttempts();
                // The pause comes after the counter update and before the answer, so a PIN
                // matching no device always takes at least a second to be rejected.
                Thread.Sleep(1000);
                Log.Warning("PIN login failed - no devices in db with matching PIN");
                return new FindCredentialsResponse()
                {
                    Message = Manager.Instance.res_man.GetString(MessageCodes.InvalidPIN.ToString(), Manager.Instance.ci),
                    Help = Manager.Instance.res_man.GetString(MessageCodes.PleaseCheckYourPINandRetry.ToString(), Manager.Instance.ci),
                    ResponseCode = LoginResponseCode.NoDeviceWithMatchingPIN         
                };
            }

            // Starts with no flags set and is only changed by ValidNearbyDevices, so a skipped
            // poll leaves it Good.
            UnlockProbability hasGoodUnlockProbability = UnlockProbability.Good;

            // The poll runs up to 5 seconds and stops after the first round in which a PIN-matched
            // device reaches 0.4.
            if (Manager.Instance.IsScanning)
            {
                // get external device and/or nearby validDevices
                (nearbyDevices, hasGoodUnlockProbability) = ValidNearbyDevices(validDevices, PIN_UNLOCK_LEVEL);
            }


            if (nearbyDevices.Count == 0)
            {
                // The flag is set when any matching device was read under 0.4 during the poll.
                // Example: a device read at 0.3 gives Poor signal quality and the move closer
                // help; a device never read leaves the flag clear and gives Matching token not in
                // range.
                string bleError = hasGoodUnlockProbability.HasFlag(UnlockProbability.BelowUnlockLevel) ? "Poor signal quality" : "Matching token not in range";
                Manager.Instance.DepositEventManager.DepositEvent(EventType.LoginFailed, new LogDataObject()
                {
                    Message = bleError
                });

                Manager.Instance.DepositMessage(new InfoMessage() { Type = "Warning", Time = DateTime.Now, Message = "Failed Login Attempt: " + bleError });

                if (hasGoodUnlockProbability.HasFlag(UnlockProbability.BelowUnlockLevel))
                {
                    // some matching device was detected in range, but it was below the unlock level - alert to move closer
                    Log.Warning("PIN login failed - poor probability");
                    return new FindCredentialsResponse()
                    {
                        Message = Manager.Instance.res_man.GetString(MessageCodes.PoorSignalQuality.ToString(), Manager.Instance.ci),
                        Help = Manager.Instance.res_man.GetString(MessageCodes.PleaseMoveCloserAndRetry.ToString(), Manager.Instance.ci),
                        ResponseCode = LoginResponseCode.NoNearbyDevices
                    };

                }
                else
                {
                    // no other device with matching PIN was found in range
                    Log.Warning("PIN login failed - no devices in range with matching PIN");
                    return new FindCredentialsResponse()
                    {
                        Message = Manager.Instance.res_man.GetString(MessageCodes.MatchingDeviceNotFound.ToString(), Manager.Instance.ci),
                        Help = Manager.Instance.res_man.GetString(MessageCodes.PleaseMoveYourDeviceCloserAndRetry.ToString(), Manager.Instance.ci),
                        ResponseCode = LoginResponseCode.NoNearbyDeviceWithMatchingPIN,
                    };
                }
            }

            // in the credential UI only the connected user's device may be used
            if (credUI && Manager.Instance.UserConnected)
            {
                // In the credential UI only the connected user's identifier can supply
                // credentials, even if other PIN-matched devices are in range; if that identifier
                // is not among the nearby devices the answer is NoTouchTime.
                if (nearbyDevices.Contains(Manager.Instance.CurrentUser.DeviceIdentifier))
                {
                    nearbyDevices = new HashSet<string>() { Manager.Instance.CurrentUser.DeviceIdentifier };
                }
                else
                {
                    return new FindCredentialsResponse()
                    {
                        Message = Manager.Instance.res_man.GetString(MessageCodes.NoUserConnected.ToString(), Manager.Instance.ci),
                        Help = Manager.Instance.res_man.GetString(MessageCodes.PleaseTouchYourCard.ToString(), Manager.Instance.ci),
                        ResponseCode = LoginResponseCode.NoTouchTime
                    };
                }
            }

            // filter out devices that aren't in the DB
            List<(GKUser, GKDevice)?> foundUsers = ValidUsersForNearbyDevices(nearbyDevices);

            // find matching users and their cred ids
            List<FindCredentialsResponseCredential> ret = ValidCredentialsForNearbyUsers(foundUsers, credUI);
            // ret was built with credUI forwarded, so in the credential UI all GateKeeper, AD and
            // Linux credentials are returned without the OS and domain checks.
            if (ret.Count == 0)
            {
                if (pin != null)
                {
                    Log.Warning("Login failed - no valid credentials");
                }
                return new FindCredentialsResponse()
                {
                    Message = Manager.Instance.res_man.GetString(MessageCodes.NoCredentialsFound.ToString(), Manager.Instance.ci),
                    Help = Manager.Instance.res_man.GetString(MessageCodes.PleaseCheckServerConnection.ToString(), Manager.Instance.ci),
                    ResponseCode = LoginResponseCode.NoCredentialsMatched
                };
            }

            // Only this successful end clears the counter; the PIN alone is not enough without a
            // device in range and usable credentials.
            Manager.Instance.FailedLoginManager.ClearFailedLoginAttempts();
            Log.Information("FindCredentialsPinLogin FoundCredentials");
            return new FindCredentialsResponse()
            {
                Credentials = ret
            };
        }

        /// <summary>
        /// Fingerprint login, called from FindCredentials once a fingerprint under 4 seconds old
        /// exists and the lock is off. The fingerprint is compared against all stored templates, at
        /// most one device is taken from the match, and its owner's credentials go through the
        /// usual host filtering. No match only leads to NoCredentialsMatched, with no event and no
        /// failed attempt.
        /// </summary>
        private FindCredentialsResponse FindCredentialsFingerprintLogin()
        {
            HashSet<string> fingerprintDeviceIDList = new HashSet<string>(); // stores nearby fingerprint devices

            // build a list of nearby fingerprint device IDs
            IEnumerable<GKDevice> fingerprintDevice = Manager.Instance.DBAccessSecure.GetDevicesAsync((x) => x.Type == DeviceType.Fingerprint).Result;
            Log.Information($"Found {fingerprintDevice.Count()} templates");

            List<Fmd> templates = new List<Fmd>();
            foreach (GKDevice deviceInfo in fingerprintDevice)
            {
                // Templates are built in the enumeration order of fingerprintDevice; the index
                // mapping below depends on it.
                templates.Add(Fmd.DeserializeXml(Encoding.ASCII.GetString(deviceInfo.SecureKey)));
            }

            const int PROBABILITY_ONE = 0x7fffffff;
            // Same threshold as the controller methods: 21474 after integer division.
            IdentifyResult result = Comparison.Identify(Manager.Instance.lastFingerprint, 0, templates, PROBABILITY_ONE / 100000, 1);
            if (result.ResultCode == Constants.ResultCode.DP_SUCCESS)
            {
                // Indexes[0][0] is used as a position in templates and, through Skip, in
                // fingerprintDevice.
                if (result.Indexes.Length > 0 && result.Indexes[0].Length > 0)
                {
                    // find the first fingerprint reader
                    fingerprintDeviceIDList.Add(fingerprintDevice.Skip(result.Indexes[0][0]).FirstOrDefault().DeviceID);
                    Log.Information("FindCredentials: Matching succeeded.");
                }
            }
            else
            {
                Log.Error("Matching failed");
            }

            // filter out devices that aren't in the DB
            List<(GKUser, GKDevice)?> foundUsers = ValidUsersForFingerprintDevices(fingerprintDeviceIDList);

            // ValidUsersForFingerprintDevices pairs device and owner like the BLE version but
            // without the button check; credUI is false, so host filtering applies.
            List<FindCredentialsResponseCredential> ret = ValidCredentialsForNearbyUsers(foundUsers);
            if (ret.Count == 0)
            {
                return new FindCredentialsResponse()
                {
                    Message = Manager.Instance.res_man.GetString(MessageCodes.NoCredentialsFound.ToString(), Manager.Instance.ci),
                    Help = Manager.Instance.res_man.GetString(MessageCodes.PleaseCheckServerConnection.ToString(), Manager.Instance.ci),
                    ResponseCode = LoginResponseCode.NoCredentialsMatched
                };
            }

            Manager.Instance.FailedLoginManager.ClearFailedLoginAttempts();
            Log.Information("FindCredentialsFingerprintLogin FoundCredentials");
            return new FindCredentialsResponse()
            {
                Credentials = ret
            };
        }

        /// <summary>
        /// Touch (MultiDevice) login: collects keys touching at TOUCH_SENSITIVITY_LEVEL within 6
        /// seconds from every adapter and type, applies the same PIN timeout rule as auto login,
        /// and needs at least one of them to be registered before the lock is checked. The database
        /// test only counts; the unfiltered set is passed on, and unregistered IDs are skipped when
        /// pairing with users.
        /// </summary>
        private FindCredentialsResponse FindCredentialsTouchLogin()
        {
            HashSet<string> nearbyDevices = new HashSet<string>(); // stores nearby devices

            foreach (IBLEAdapter ble in Manager.Instance.BLE.FindAllActiveAdapters())
            {
                foreach (DeviceType type in (DeviceType[])Enum.GetValues(typeof(DeviceType)))
                {
                    // get all touching devices
                    foreach (string id in Manager.Instance.aiClients[(ble, type)].GetTouchingKeys(DateTime.Now - TimeSpan.FromSeconds(LOGIN_LAST_SEEN_THRESH), TOUCH_SENSITIVITY_LEVEL))
                    {
                        // get device with unlock probability > unlocksetting
                        if (Manager.Instance.CurrentSettings.PINRequiredTimeout <= 0 ||
                             (Manager.Instance.PINRequiredTimeouts.TryGetValue(id, out DateTime expiryTime) &&
                             expiryTime > DateTime.Now))
                        {
                            nearbyDevices.Add(id);
                        }
                    }
                }
            }

            if (nearbyDevices.Count == 0)
            {
                return new FindCredentialsResponse()
                {
                    Message = Manager.Instance.res_man.GetString(MessageCodes.DeviceNotInRange.ToString(), Manager.Instance.ci),
                    Help = Manager.Instance.res_man.GetString(MessageCodes.PleaseMoveCloser.ToString(), Manager.Instance.ci),
                    ResponseCode = LoginResponseCode.NoNearbyDevices,
                };
            }

            // fail if none of the devices are in the DB
            if (DevicesExistInDatabase(nearbyDevices).Count == 0)
            {
                return new FindCredentialsResponse()
                {
                    Message = Manager.Instance.res_man.GetString(MessageCodes.DeviceNotInRange.ToString(), Manager.Instance.ci),
                    Help = Manager.Instance.res_man.GetString(MessageCodes.PleaseMoveCloser.ToString(), Manager.Instance.ci),
                    ResponseCode = LoginResponseCode.NoNearbyDevices,
                };
            }

            // The lock is checked after presence, so with nobody touching the answer is
            // NoNearbyDevices even on a locked computer.
            if (Manager.Instance.CurrentSettings.AccessLockState)
            {
                return new FindCredentialsResponse()
                {
                    Message = "Computer Access is Locked due to multiple failed login attempts",
                    ResponseCode = LoginResponseCode.ExceededMaxUnlockAttempts
                };
            }

            // find matching users and their cred ids
            List<(GKUser, GKDevice)?> foundUsers = ValidUsersForNearbyDevices(nearbyDevices); 

            List<FindCredentialsResponseCredential> ret = ValidCredentialsForNearbyUsers(foundUsers);
            if (ret.Count == 0)
            {
                return new FindCredentialsResponse()
                {
                    Message = Manager.Instance.res_man.GetString(MessageCodes.NoCredentialsFound.ToString(), Manager.Instance.ci),
                    Help = Manager.Instance.res_man.GetString(MessageCodes.PleaseCheckServerConnection.ToString(), Manager.Instance.ci),
                    ResponseCode = LoginResponseCode.NoCredentialsMatched
                };
            }

            Manager.Instance.FailedLoginManager.ClearFailedLoginAttempts();
            Log.Information("FindCredentialsTouchLogin FoundCredentials");
            return new FindCredentialsResponse()
            {
                Credentials = ret
            };
        }

        /// <summary>
        /// SHA-256 over the UTF-8 bytes of the PIN, then a lookup by that hash. Several devices can
        /// share a PIN, so all matches are returned; an empty list means no device uses this PIN.
        /// Encoding.GetBytes throws on null, so a PIN must be non-null here.
        /// </summary>
        private List<GKDevice> ValidDevicesPinHashMatch(string pin)
        {
            SHA256CryptoServiceProvider sha = new SHA256CryptoServiceProvider();
            byte[] binaryvalue = sha.ComputeHash(Encoding.UTF8.GetBytes(pin));

            return Manager.Instance.DBAccessSecure.PINHashCheckAsync(binaryvalue).Result.ToList();
        }

        /// <summary>
        /// Flags collected by ValidNearbyDevices. Good is zero, meaning no flag is set, and the
        /// other two can combine: a device below both levels gives 1 | 16 = 17.
        /// </summary>
        [Flags]
        private enum UnlockProbability
        {
            Good =              0,
            BelowLockLevel =    1,
            BelowUnlockLevel =  1 << 4,
        }

        /// <summary>
        /// Polls until some device from the list reaches unlockSetting or 5 seconds have passed,
        /// sleeping 250 ms between rounds. Each round asks every adapter and type for each device's
        /// probability among readings of the last 6 seconds. Flags collect over all rounds and
        /// devices: BelowUnlockLevel when a reading is under unlockSetting, BelowLockLevel when it
        /// is at or below the LockSensitivity setting.
        /// </summary>
        private (HashSet<string>, UnlockProbability) ValidNearbyDevices(List<GKDevice> devices, double unlockSetting)
        {
            HashSet<string> nearbyDevices = new HashSet<string>();
            UnlockProbability hasGoodUnlockProbability = UnlockProbability.Good;
            DateTime startTime = DateTime.Now;
            double totalSeconds = 0;
            // At least one round always runs. The loop ends after the round in which the first
            // device passes, so every device passing in that same round is returned.
            while (totalSeconds < MAX_FIND_CREDS_TIME && nearbyDevices.Count < 1)
            {
                foreach (IBLEAdapter ble in Manager.Instance.BLE.FindAllActiveAdapters())
                {
                    foreach (DeviceType type in (DeviceType[])Enum.GetValues(typeof(DeviceType)))
                    {
                        foreach (GKDevice d in devices)
                        {
                            double? unlockProbability = Manager.Instance.aiClients[(ble, type)].GetUnlockProbability(d.DeviceID, DateTime.Now - TimeSpan.FromSeconds(LOGIN_LAST_SEEN_THRESH));

                            if (unlockProbability.HasValue)
                            {
                                // Example with unlockSetting 0.4 and LockSensitivity 0.2: a
                                // reading of 0.5 adds the device, 0.3 sets BelowUnlockLevel only,
                                // 0.15 sets both flags. One device can be added in one round and
                                // flagged in another.
                                if (unlockProbability.Value >= unlockSetting)
                                {
                                    nearbyDevices.Add(d.DeviceID);
                                }
                                if (unlockProbability.Value < unlockSetting)
                                {
                                    hasGoodUnlockProbability = hasGoodUnlockProbability | UnlockProbability.BelowUnlockLevel;
                                }
                                if (unlockProbability.Value <= Manager.Instance.CurrentSettings.LockSensitivity)
                                {
                                    hasGoodUnlockProbability = hasGoodUnlockProbability | UnlockProbability.BelowLockLevel;
                                }
                            }
                        }
                    }
                }

                // The pause runs even after a success, so a successful poll still takes at least
                // 250 ms.
                Thread.Sleep(250);
                totalSeconds = (DateTime.Now - startTime).TotalSeconds;
            }

            return (nearbyDevices, hasGoodUnlockProbability);

        }

        /// <summary>
        /// Turns device IDs into (user, device) pairs, one per user: the first ID met for a user
        /// wins, in set enumeration order. IDs with no device record or owner are skipped. When a
        /// primary built-in adapter exists, an ID whose button state is anything but NotPressed for
        /// any device type on that adapter is dropped before the database lookup.
        /// </summary>
        private List<(GKUser, GKDevice)?> ValidUsersForNearbyDevices(HashSet<string> nearbyDevices)
        {
            List<(GKUser, GKDevice)?> ret = new List<(GKUser, GKDevice)?>();
            // Null when there is no primary built-in adapter; then no button check is made.
            IBLEAdapter primaryBuiltInAdapter = Manager.Instance.BLE.FindActiveAdapter();

            foreach (string key in nearbyDevices) // nearbyDevices contains all device IDs found in range
            {
                // Prevent device login when a button is pressed, only for the primary built-in BT receiver
                // Check all controllers that are currently scanning because we may be a secondary receiver
                if (primaryBuiltInAdapter != null)
                {
                    bool buttonPressed = false;
                    foreach (DeviceType type in (DeviceType[])Enum.GetValues(typeof(DeviceType)))
                    {
                        // One pressed state in any device type's client is enough to drop the key;
                        // the break skips the remaining types.
                        if (Manager.Instance.aiClients[(primaryBuiltInAdapter, type)].GetButtonState(key) != ButtonState.NotPressed)
                        {
                            buttonPressed = true;
                            break;
                        }
                    }
                    if (buttonPressed)
                    {
                        continue;
                    }
                }

                // pair the device with its user
                GKDevice device = Manager.Instance.DBAccessSecure.GetDeviceAsync((x) => x.DeviceID == key).Result;
                if (device != null)
                {
                    GKUser user = Manager.Instance.DBAccessSecure.GetUserAsync((x) => x.ID == device.GKUser.ID).Result;
                    if (user != null)
                    {

                        // The list holds nullable tuples, so Find returns null when no element
                        // matches; entries added here are never null, so x.Value does not throw.
                        if (ret.Find((x) => x.Value.Item1.ID == user.ID) == null)
                        {
                            ret.Add((user, device));
                        }
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Same pairing as ValidUsersForNearbyDevices, one pair per user, without the button check.
        /// </summary>
        private List<(GKUser, GKDevice)?> ValidUsersForFingerprintDevices(HashSet<string> nearbyDevices)
        {
            List<(GKUser, GKDevice)?> ret = new List<(GKUser, GKDevice)?>();

            foreach (string key in nearbyDevices) // nearbyDevices contains all device IDs found in range
            {
                GKDevice device = Manager.Instance.DBAccessSecure.GetDeviceAsync((x) => x.DeviceID == key).Result;
                if (device != null)
                {
                    GKUser user = Manager.Instance.DBAccessSecure.GetUserAsync((x) => x.ID == device.GKUser.ID).Result;
                    if (user != null)
                    {
                        if (ret.Find((x) => x.Value.Item1.ID == user.ID) == null)
                        {
                            ret.Add((user, device));
                        }
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Builds credential entries for (user, device) pairs. Outside the credential UI a kiosk
        /// install gives each user one entry with the computer account from settings, CredentialID
        /// set to the computer ID and no password prompt; otherwise GateKeeper credentials always
        /// pass, AD only on Windows and Linux only on Linux, both with Domain equal to the machine
        /// name. In the credential UI every GateKeeper, AD and Linux credential is included. Stored
        /// passwords are decrypted into the NetworkCredential.
        /// </summary>
        private List<FindCredentialsResponseCredential> ValidCredentialsForNearbyUsers(List<(GKUser, GKDevice)?> nearbyUsers, bool credUI = false)
        {
            List<FindCredentialsResponseCredential> ret = new List<FindCredentialsResponseCredential>();
            if (!credUI)
            {
                if (Manager.Instance.IsKiosk)
                {
                    foreach ((GKUser, GKDevice)? foundUser in nearbyUsers)
                    {
                        // The kiosk entry ignores the user's own credentials; only name, IDs and
                        // PIN expiry come from the pair.
                        ret.Add(new FindCredentialsResponseCredential()
                        {
                            DisplayName = foundUser.Value.Item1.Name,
                            CredentialID = Manager.Instance.Native.ReadComputerId,
                            DeviceID = foundUser.Value.Item2.ID,
                            UserID = foundUser.Value.Item1.ID,
                            Credential = new NetworkCredential()
                            {
                                UserName = Manager.Instance.CurrentSettings.ComputerUsername,
                                Domain = Manager.Instance.CurrentSettings.ComputerDomain,
                                Password = Manager.Instance.Native.Decrypt(Manager.Instance.CurrentSettings.ComputerPassword)
                            },
                            PINExpired = foundUser.Value.Item2.PINExpireTime < DateTime.Now,
                            RequirePassword = false,
                            IsKiosk = Manager.Instance.IsKiosk
                        });
                    }
                }
                else
                {
                    foreach ((GKUser, GKDevice)? foundUser in nearbyUsers)
                    {
                        // The Where already limits types to these three, so the checks below only
                        // add the OS and domain conditions.
                        foreach (GKCredential cred in foundUser.Value.Item1.Credentials.Where(x => x.Type == CredentialType.GateKeeper || x.Type == CredentialType.AD || x.Type == CredentialType.Linux))
                        {
                            // check cred validity
                            bool addCred = false;
                            if (cred.Type == CredentialType.GateKeeper)
                            {
                                addCred = true;
                            }
                            else if (cred.Type == CredentialType.AD && Manager.Instance.Native.OSType == OSType.Windows && cred.Domain == Environment.MachineName)
                            {
                                addCred = true;
                            }
                            else if (cred.Type == CredentialType.Linux && Manager.Instance.Native.OSType == OSType.Linux && cred.Domain == Environment.MachineName)
                            {
                                addCred = true;
                            }

                            if (addCred)
                            {
                                // Example: a credential whose Secret decrypts to AzureAD is sent
                                // with domain azuread whatever its stored Domain; with a null
                                // Secret or any other value the stored Domain is used.
                                string domain = cred.Secret != null && Manager.Instance.Native.Decrypt(cred.Secret).ToLower() == "azuread" ? "azuread" : cred.Domain;
                                // PINExpired compares the device's PINExpireTime with now;
                                // UpdatePIN stores DateTime.MaxValue when PINs never expire, so
                                // such devices never report expiry. RequirePassword is decided per
                                // username by RequirePasswordForLogin.
                                ret.Add(new FindCredentialsResponseCredential()
                                {
                                    DisplayName = foundUser.Value.Item1.Name,
                                    CredentialID = cred.ID,
                                    DeviceID = foundUser.Value.Item2.ID,
                                    UserID = foundUser.Value.Item1.ID,
                                    Credential = new NetworkCredential()
                                    {
                                        UserName = cred.Username,
                                        Domain = domain,
                                        Password = Manager.Instance.Native.Decrypt(cred.Password)
                                    },
                                    PINExpired = foundUser.Value.Item2.PINExpireTime < DateTime.Now,
                                    RequirePassword = RequirePasswordForLogin(cred.Username),
                                    IsKiosk = Manager.Instance.IsKiosk
                                });
                            }
                        }
                    }
                }
            }
            else
            {
                // No kiosk substitution and no OS or domain test in the credential UI branch; the
                // domain rule above still applies.
                foreach ((GKUser, GKDevice)? foundUser in nearbyUsers)
                {
                    foreach (GKCredential cred in foundUser.Value.Item1.Credentials.Where(x => x.Type == CredentialType.GateKeeper || x.Type == CredentialType.AD || x.Type == CredentialType.Linux))
                    {
                        string domain = cred.Secret != null && Manager.Instance.Native.Decrypt(cred.Secret).ToLower() == "azuread" ? "azuread" : cred.Domain;
                        ret.Add(new FindCredentialsResponseCredential()
                        {
                            DisplayName = foundUser.Value.Item1.Name,
                            CredentialID = cred.ID,
                            DeviceID = foundUser.Value.Item2.ID,
                            UserID = foundUser.Value.Item1.ID,
                            Credential = new NetworkCredential()
                            {
                                UserName = cred.Username,
                                Domain = domain,
                                Password = Manager.Instance.Native.Decrypt(cred.Password)
                            },
                            PINExpired = foundUser.Value.Item2.PINExpireTime < DateTime.Now,
                            RequirePassword = RequirePasswordForLogin(cred.Username),
                            IsKiosk = Manager.Instance.IsKiosk
                        });
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Single user counterpart of ValidCredentialsForNearbyUsers with the same kiosk, filtering
        /// and domain rules. device may be null, as in OTP login; then DeviceID is Guid.Empty and
        /// PINExpired is false.
        /// </summary>
        private List<FindCredentialsResponseCredential> ValidCredentialsForNearbyUser(GKUser user, GKDevice device, bool credUI = false)
        {
            List<FindCredentialsResponseCredential> ret = new List<FindCredentialsResponseCredential>();
            if (!credUI)
            {
                if (Manager.Instance.IsKiosk)
                {
                    ret.Add(new FindCredentialsResponseCredential()
                    {
                        DisplayName = user.Name,
                        CredentialID = Manager.Instance.Native.ReadComputerId,
                        DeviceID = device != null ? device.ID : Guid.Empty,
                        UserID = user.ID,
                        Credential = new NetworkCredential()
                        {
                            UserName = Manager.Instance.CurrentSettings.ComputerUsername,
                            Domain = Manager.Instance.CurrentSettings.ComputerDomain,
                            Password = Manager.Instance.Native.Decrypt(Manager.Instance.CurrentSettings.ComputerPassword)
                        },
                        PINExpired = device != null ? device.PINExpireTime < DateTime.Now : false,
                        RequirePassword = false,
                        IsKiosk = Manager.Instance.IsKiosk
                    });
                }
                else
                {
                    foreach (GKCredential cred in user.Credentials.Where(x => x.Type == CredentialType.GateKeeper || x.Type == CredentialType.AD || x.Type == CredentialType.Linux))
                    {
                        // check cred validity
                        bool addCred = false;
                        if (cred.Type == CredentialType.GateKeeper)
                        {
                            addCred = true;
                        }
                        else if (cred.Type == CredentialType.AD && Manager.Instance.Native.OSType == OSType.Windows && cred.Domain == Environment.MachineName)
                        {
                            addCred = true;
                        }
                        else if (cred.Type == CredentialType.Linux && Manager.Instance.Native.OSType == OSType.Linux && cred.Domain == Environment.MachineName)
                        {
                            addCred = true;
                        }

                        if (addCred)
                        {
                            string domain = cred.Secret != null && Manager.Instance.Native.Decrypt(cred.Secret).ToLower() == "azuread" ? "azuread" : cred.Domain;
                            ret.Add(new FindCredentialsResponseCredential()
                            {
                                DisplayName = user.Name,
                                CredentialID = cred.ID,
                                DeviceID = device != null ? device.ID : Guid.Empty,
                                UserID = user.ID,
                                Credential = new NetworkCredential()
                                {
                                    UserName = cred.Username,
                                    Domain = domain,
                                    Password = Manager.Instance.Native.Decrypt(cred.Password)
                                },
                                PINExpired = device != null ? device.PINExpireTime < DateTime.Now : false,
                                RequirePassword = RequirePasswordForLogin(cred.Username),
                                IsKiosk = Manager.Instance.IsKiosk
                            });
                        }
                    }
                }
            }
            else
            {
                foreach (GKCredential cred in user.Credentials.Where(x => x.Type == CredentialType.GateKeeper || x.Type == CredentialType.AD || x.Type == CredentialType.Linux))
                {
                    string domain = cred.Secret != null && Manager.Instance.Native.Decrypt(cred.Secret).ToLower() == "azuread" ? "azuread" : cred.Domain;
                    ret.Add(new FindCredentialsResponseCredential()
                    {
                        DisplayName = user.Name,
                        CredentialID = cred.ID,
                        DeviceID = device != null ? device.ID : Guid.Empty,
                        UserID = user.ID,
                        Credential = new NetworkCredential()
                        {
                            UserName = cred.Username,
                            Domain = domain,
                            Password = Manager.Instance.Native.Decrypt(cred.Password)
                        },
                        PINExpired = device != null ? device.PINExpireTime < DateTime.Now : false,
                        RequirePassword = RequirePasswordForLogin(cred.Username),
                        IsKiosk = Manager.Instance.IsKiosk
                    });
                }
            }
            return ret;
        }

        /// <summary>
        /// Keeps the IDs with at least one device record, one database count per ID; the input set
        /// is left unchanged.
        /// </summary>
        private HashSet<string> DevicesExistInDatabase(HashSet<string> nearbyDevices)
        {
            HashSet<string> ret = new HashSet<string>();
            foreach (string key in nearbyDevices)
            {
                if (Manager.Instance.DBAccessSecure.CountDevicesAsync((x) => x.DeviceID == key).Result > 0)
                {
                    ret.Add(key);
                }
            }
            return ret;
        }

        /// <summary>
        /// Always and ScreenLocked both answer true for every account; only other settings let the
        /// password be skipped, and then only for a user the native layer reports as logged in.
        /// </summary>
        bool RequirePasswordForLogin(string username)
        {
            if (Manager.Instance.CurrentSettings.RequirePassword == RequirePassword.Always)
            {
                return true;
            }
            // if the screen is locked, we should require a password for all accounts
            if (Manager.Instance.CurrentSettings.RequirePassword == RequirePassword.ScreenLocked)
            {
                return true;
            }
            // otherwise the password is required only if the user is not logged in (Mono has no WTS sessions to ask: no user counts as logged in)
            return Type.GetType("Mono.Runtime") != null || !Manager.Instance.Native.IsUserLoggedIn(username);
        }

        /// <summary>
        /// The password is hashed like a PIN and matched against device PIN hashes; the first
        /// matching device of type NFC grants access and records a SuperUserLogin event for that
        /// device's user before returning. An empty password, no match, or matches only on other
        /// device types give a failure with just Message set.
        /// </summary>
        internal UpdateResponse ValidateAdminAccess(string password)
        {
            if (!string.IsNullOrEmpty(password))
            {
                // check valid PIN
                SHA256CryptoServiceProvider sha = new SHA256CryptoServiceProvider();
                byte[] binaryvalue = sha.ComputeHash(Encoding.UTF8.GetBytes(password));

                List<GKDevice> devices = Manager.Instance.DBAccessSecure.PINHashCheckAsync(binaryvalue).Result.ToList();

                foreach (GKDevice d in devices)
                {
                    if (d.Type == DeviceType.NFC)
                    {
                        Log.Information("Super user login");

                        GKEvent event1 = new GKEvent()
                        {
                            EventType = EventType.SuperUserLogin,
                            UserID = d.UserID,
                        };
                        // The event insert is waited on with Result, so success is only returned
                        // after the insert completes.
                        var t = Manager.Instance.DBAccessSecure.AddAsync(event1).Result;

                        // user passed the PIN test
                        return new UpdateResponse(){
                            Success = true,
                        };
                    }
                }
            }
            // invalid PIN
            return new UpdateResponse()
            {
                Message = "Not a valid admin access password",
            };
        }

        /// <summary>
        /// The code is hashed with SHA-256 over UTF-8 and matched against stored recovery code
        /// hashes. A match records a LoginRecoveryCode event for that user and posts a warning; the
        /// response does not say which user matched.
        /// </summary>
        internal UpdateResponse ValidateRecoveryCode(string recoveryCode)
        {
            if (!string.IsNullOrEmpty(recoveryCode))
            {
                // check valid recovery code
                SHA256CryptoServiceProvider sha = new SHA256CryptoServiceProvider();
                byte[] binaryvalue = sha.ComputeHash(Encoding.UTF8.GetBytes(recoveryCode));
                GKUser user = Manager.Instance.DBAccessSecure.GetUserWithRecoveryCodeAsync(binaryvalue).Result;
                if (user != null)
                {
                    Log.Information("Backup login with recovery code");

                    // recover that user:
                    Manager.Instance.DepositEventManager.DepositEvent(EventType.LoginRecoveryCode, user.ID);


                    Manager.Instance.DepositMessage(new InfoMessage() { Type = "Warning", Time = DateTime.Now, Message = "Recovery Code was used to login" });
                    return new UpdateResponse()
                    {
                        Success = true,
                    };
                }
            }
            // invalid recovery code
            return new UpdateResponse()
            {
                Message = "Not a valid recovery code",
            };
        }

        /// <summary>
        /// Order: the device must exist, the old PIN hash must equal the stored hash, and the new
        /// PIN must be non-empty, differ from the old one and pass the PIN policy. Only then are
        /// hash, expiry and reset time set; on enterprise installs the server must accept the
        /// device before it is written locally. An unknown device and a wrong old PIN give the same
        /// IncorrectPIN answer.
        /// </summary>
        internal UpdateResponse UpdatePIN(Guid deviceID, string oldPIN, string newPIN)
        {
            HashAlgorithm sha = new SHA256CryptoServiceProvider();

            GKDevice device = Manager.Instance.DBAccessSecure.GetDeviceAsync((x) => x.ID == deviceID).Result;
            if (device == null)
            {
                return new UpdateResponse()
                {
                    Success = false,
                    Message = Manager.Instance.res_man.GetString(MessageCodes.IncorrectPIN.ToString(), Manager.Instance.ci),
                };
            }

            // verify old PIN hash
            byte[] oldPINHash = sha.ComputeHash(Encoding.UTF8.GetBytes(oldPIN));
            // check device PIN to see if the entered PIN matches. If not fail the attempt to reset
            if (device.PINHash == null || !device.PINHash.SequenceEqual(oldPINHash))
            {
                // A device with no stored PIN hash always fails here, whatever old PIN is given.
                return new UpdateResponse()
                {
                    Success = false,
                    Message = Manager.Instance.res_man.GetString(MessageCodes.IncorrectPIN.ToString(), Manager.Instance.ci),
                };
            }
            if (string.IsNullOrEmpty(newPIN))
            {
                return new UpdateResponse()
                {
                    Success = false,
                    Message = Manager.Instance.res_man.GetString(MessageCodes.PINDoesNotMatchRequirements.ToString(), Manager.Instance.ci),
                };
            }
            // Compared as plain strings, after the old PIN has already been verified.
            if (oldPIN == newPIN)
            {
                return new UpdateResponse()
                {
                    Success = false,
                    Message = Manager.Instance.res_man.GetString(MessageCodes.NewPINCannotMatchOld.ToString(), Manager.Instance.ci),
                };
            }

            // If the new PIN entered does not match the requirements set, fail the attempt
            if (!Manager.Instance.CurrentPinSettings.ValidatePIN(newPIN))
            {
                return new UpdateResponse()
                {
                    Success = false,
                    Message = Manager.Instance.res_man.GetString(MessageCodes.RecordNotFound.ToString(), Manager.Instance.ci),
                };
            }

            byte[] newPINHash = sha.ComputeHash(Encoding.UTF8.GetBytes(newPIN));

            // Example: ResetRequiredDays 90 gives an expiry 90 days from now; 0 or less keeps
            // DateTime.MaxValue, which the credential builders read as never expired.
            DateTime expiryTime = DateTime.MaxValue;
            if (Manager.Instance.CurrentPinSettings.ResetRequiredDays > 0)
            {
                expiryTime = DateTime.Now + TimeSpan.FromDays(Manager.Instance.CurrentPinSettings.ResetRequiredDays);
            }

            device.PINHash = newPINHash;
            device.PINExpireTime = expiryTime;
            device.PINResetTime = DateTime.Now;

            // Server first: if PutDevice fails the local database is not updated and
            // CouldNotConnectToServer is returned.
            if (Manager.Instance.CurrentSettings.IsEnterprise)
            {
                if (!Manager.Instance.Server.PutDevice(device.GKUser.ID, device, true).Result)
                {
                    return new UpdateResponse()
                    {
                        Success = false,
                        Message = Manager.Instance.res_man.GetString(MessageCodes.CouldNotConnectToServer.ToString(), Manager.Instance.ci),
                    };
                }
            }
            // Waits for the local write so the success answer follows a completed update.
            Manager.Instance.DBAccessSecure.UpdateDeviceAsync(device).Wait();
            Log.Information($"PIN Reset for device {device.DeviceID} at {device.PINResetTime}");
            return new UpdateResponse()
            {
                Success = true,
                Message = Manager.Instance.res_man.GetString(MessageCodes.PINSet.ToString(), Manager.Instance.ci),
            };
        }

        /// <summary>
        /// Fills in the domain before delegating: the computer credential ID takes ComputerDomain
        /// from settings, a stored credential keeps its own Domain, and an unknown ID falls back to
        /// the machine name.
        /// </summary>
        internal UpdateResponse UpdateCredential(Guid credID, string username, string password)
        {
            string domain = Environment.MachineName;
            if (credID == Manager.Instance.Native.ReadComputerId)
            {
                // use domain from settings
                domain = Manager.Instance.CurrentSettings.ComputerDomain;
            }
            else
            {
                GKCredential cred = Manager.Instance.DBAccessSecure.GetCredentialAsync((x) => x.ID == credID, false).Result;
                if (cred != null)
                {
                    domain = cred.Domain;
                }
            }

            return UpdateCredential(credID, new NetworkCredential()
            {
                UserName = username,
                Domain = domain,
                Password = password,
            });
        }

        /// <summary>
        /// Two cases keyed on the credential ID. The computer credential is posted to the server
        /// first and only then written to settings with the password encrypted; an unreachable
        /// server leaves settings unchanged. A stored credential gets the new username, encrypted
        /// password, and new domain unless its Secret decrypts to azuread; on enterprise installs
        /// the server must accept it before the local update. A missing credential or any exception
        /// ends in Success false with no message.
        /// </summary>
        internal UpdateResponse UpdateCredential(Guid credID, NetworkCredential credential)
        {
            if (credID == Manager.Instance.Native.ReadComputerId)
            {
                // update for the computer credential
                if (Manager.Instance.Server.PostComputerCredential(credential.UserName, credential.Domain, credential.Password).Result)
                {
                    Manager.Instance.CurrentSettings.ComputerUsername = credential.UserName;
                    Manager.Instance.CurrentSettings.ComputerDomain = credential.Domain;
                    Manager.Instance.CurrentSettings.ComputerPassword = Manager.Instance.Native.Encrypt(credential.Password);
                    // The whole settings record is saved, so the three computer account fields are
                    // persisted together.
                    Manager.Instance.DBAccessSecure.UpdateAsync(Manager.Instance.CurrentSettings).Wait();

                    Log.Information("Credential updated for " + credID.ToString());
                    return new UpdateResponse()
                    {
                        Success = true
                    };
                }
                else
                {
                    Log.Error("Error updating computer specific credential, could not reach server");
                    return new UpdateResponse()
                    {
                        Success = false,
                        Message = Manager.Instance.res_man.GetString(MessageCodes.CouldNotReachServer.ToString(), Manager.Instance.ci),
                    };
                }
            }
            else
            {
                // update normal cred
                try
                {
                    GKCredential cred = Manager.Instance.DBAccessSecure.GetCredentialsAsync(x => x.ID == credID).Result.FirstOrDefault();
                    if (cred != null)
                    {
                        cred.Username = credential.UserName;
                        cred.Password = Manager.Instance.Native.Encrypt(credential.Password);
                        // Example: a Secret decrypting to AzureAD keeps the stored Domain even if
                        // the caller passed another; a null Secret takes the caller's domain.
                        if (cred.Secret == null || (Manager.Instance.Native.Decrypt(cred.Secret).ToLower() != "azuread"))
                        {
                            cred.Domain = credential.Domain;
                        }

                        // The server call is skipped outside enterprise installs, where only the
                        // local database is updated.
                        if (Manager.Instance.CurrentSettings.IsEnterprise && !Manager.Instance.Server.PutCredential(cred.UserID, cred, true).Result) 
                        {
                            Log.Error("Failed to update credential, no server connection");
                            return new UpdateResponse()
                            {
                                Success = false,
                                Message = Manager.Instance.res_man.GetString(MessageCodes.NoServerConnection.ToString(), Manager.Instance.ci),
                            };
                        }
                        Manager.Instance.DBAccessSecure.UpdateCredentialAsync(cred).Wait();
                        Log.Information("Credential updated: " + cred.Domain + "\\" + cred.Username);
                        return new UpdateResponse()
                        {
                            Success = true
                        };
                    }
                }
                catch (Exception e) {
                    // Exceptions from the database, decryption or server call are logged and fall
                    // through to the generic failure below.
                    Log.Error(e, "Error updating password");
                }
            }

            // Also reached when no credential has the given ID.
            return new UpdateResponse()
            {
                Success = false,
            };
        }
        #endregion
    }
}
