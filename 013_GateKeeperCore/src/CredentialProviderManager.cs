/*
 * Answers credential provider requests by proving a user is present (PIN plus Bluetooth proximity,
 * a touched or quick-return token, smart card plus PIN, or an OTP code) and returning that user's
 * decrypted, sorted logon credentials. Each path checks settings and the access lock, maps devices
 * to users and builds credentials through ValidCredentialsForNearbyUsers; success clears the
 * failed-login count, and several failures raise it. Smart card login takes two calls:
 * FindSmartCard stores the scanned card under a lock, and FindCredentialsSmartCard reads it back
 * within 60 seconds. Records missing locally are fetched from the hub and looked up again.
 * ReqHandler_ methods wrap results in Result objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using GateKeeper.Common;
using GateKeeper.DBSecure;
using GateKeeper.Native.Windows;
using GateKeeper.Registry;
using GateKeeper.Cryptography;
using System.Net.NetworkInformation;
using GateKeeper.Core.Util;

namespace GateKeeper.Core
{
    /// <summary>
    /// Authenticates users from the credential provider. Verifies authenticators are nearby,
    /// stores a list of credentials that have been validated, and returns credentials based on a computer lock state
    /// </summary>
    public class CredentialProviderManager
    {
        /// <summary>
        /// Source of every manager, setting and data access used here. The private properties below
        /// keep no copy of their own and read from this context on every access.
        /// </summary>
        private readonly IAppContext _context;

        private const double INVALID_PIN_WAIT_TIME = 1d;
        /// <summary>
        /// Seconds of history a Bluetooth reading may have and still count: ValidNearbyDevices
        /// passes DateTime.Now minus this many seconds to AIManager.GetUnlockProbability as the
        /// cutoff.
        /// </summary>
        private const int LOGIN_LAST_SEEN_THRESH = 6;
        /// <summary>
        /// Upper bound, in seconds, on how long ValidNearbyDevices keeps polling for a nearby
        /// device. With its 250 ms sleep per pass this allows about 20 passes before it returns an
        /// empty set.
        /// </summary>
        private const double MAX_FIND_CREDS_TIME = 5d;
        private const double TOUCH_SENSITIVITY_LEVEL = -40d;
        /// <summary>
        /// Minimum unlock probability a device must reach in ValidNearbyDevices to count as nearby
        /// for PIN login. A reading of 0.4 or more qualifies; a lower reading only sets the
        /// BelowUnlockLevel flag.
        /// </summary>
        private const double PIN_UNLOCK_LEVEL = 0.4;

        /// <summary>
        /// Smart card stored by FindSmartCard or FindCredentialsForConnectUserWithSmartcard and
        /// read later by FindCredentialsSmartCard to pair with a PIN. Every read and write goes
        /// through _smartCardLock, and IsCurrentSmartCardValid sets it back to null once it is
        /// stale.
        /// </summary>
        private GateKeeper.Common.NFCDevice _currentSmartCardDevice;

        /// <summary>
        /// Credential types offered as logon tiles; credentials of any other type stored for a user
        /// are skipped by ValidCredentialsForNearbyUser.
        /// </summary>
        private readonly List<CredentialType> LoginTypeCredentials = new List<CredentialType>() { CredentialType.Windows, CredentialType.Azure, CredentialType.Domain };

        /// <summary>
        /// Guards _currentSmartCardDevice, which separate requests may set, read and clear.
        /// </summary>
        private readonly object _smartCardLock = new object();

        /// <summary>
        /// Maximum age in seconds of the stored smart card scan that FindCredentialsSmartCard
        /// accepts. A scan 61 seconds old fails IsCurrentSmartCardValid and is cleared.
        /// </summary>
        private readonly int EXPIRY_SECONDS = 60;

        public CredentialProviderManager(IAppContext context)
        {
            // No service is read here; each is fetched from the context when a method first needs
            // it.
            _context = context;
        }

        /// <summary>
        /// DBAccessSecure
        /// </summary>
        private GateKeeper.DBSecure.DBAccessSecure DBAccessSecure
        {
            // Most methods here call the database through AsyncHelper.RunSync, blocking the
            // calling thread until each query finishes.
            get { return _context.DBAccessSecure; }
        }

        /// <summary>
        /// NotificationsManager
        /// </summary>
        private NotificationsManager NotificationsManager
        {
            get { return _context.NotificationsManager; }
        }

        /// <summary>
        /// FailedLoginManager
        /// </summary>
        private FailedLoginManager FailedLoginManager
        {
            get { return _context.FailedLoginManager; }
        }

        /// <summary>
        /// DepositEventManager
        /// </summary>
        private DepositEventManager DepositEventManager
        {
            get { return _context.DepositEventManager; }
        }

        /// <summary>
        /// SettingsManager
        /// </summary>
        private SettingsManager SettingsManager
        {
            get { return _context.SettingsManager; }
        }

        /// <summary>
        /// BLEManager
        /// </summary>
        private BLEManager BLEManager
        {
            get { return _context.BLEManager; }
        }

        /// <summary>
        /// AIManager
        /// </summary>
        private AIManager AIManager
        {
            get { return _context.AIManager; }
        }

        /// <summary>
        /// CurrentSettings
        /// </summary>
        private GateKeeper.DBSecure.Models.GKSettings CurrentSettings
        {
            // Read through the context on every use, so changes to AccessLockState or login
            // options made elsewhere are seen by the next check.
            get { return _context.CurrentSettings; }
        }

        /// <summary>
        /// NFCManager
        /// </summary>
        private NFCManager NFCManager
        {
            get { return _context.NFCManager; }
        }

        /// <summary>
        /// PINSettings
        /// </summary>
        private GateKeeper.DBSecure.Models.GKPinSettings CurrentPinSettings
        {
            get { return _context.CurrentPinSettings; }
        }

        /// <summary>
        /// Server
        /// </summary>
        private GateKeeper.Core.HubAccess.ServerSync Server
        {
            get { return _context.Server; }
        }

        /// <summary>
        /// CurrentUser
        /// </summary>
        private ConnectedUser CurrentUser
        {
            // Connected user or null. credUI paths require it and limit results to its device or
            // user ID.
            get { return _context.CurrentUser; }
        }

        /// <summary>
        /// ResourceManager
        /// </summary>
        private System.Resources.ResourceManager ResourceManager
        {
            get { return _context.ResourceManager; }
        }

        /// <summary>
        /// CultureInfo
        /// </summary>
        private System.Globalization.CultureInfo CurrentCultureInfo
        {
            get { return _context.CurrentCultureInfo; }
        }

        /// <summary>
        /// UserCredentialsManager
        /// </summary>
        private UserCredentialsManager UserCredentialsManager
        {
            get { return _context.UserCredentialsManager; }
        }

        /// <summary>
        /// UserManager
        /// </summary>
        private UserManager UserManager
        {
            get { return _context.UserManager; }
        }

        /// <summary>
        /// UserDevicesManager
        /// </summary>
        private UserDevicesManager UserDevicesManager
        {
            get { return _context.UserDevicesManager; }
        }

        /// <summary>
        /// Main method for providing user credentials to the CP
        /// If login is enabled presents user credentials to the logon UI server
        /// </summary>
        /// <param name="pin">This method is called when the CP has detected a PIN or button</param>
        /// <param name="background">If true the logon is occurring in the background (AutoLogon)</param>
        /// <param name="credUI">The logon is occurring in CredUI. Credentials will be limited to the logged on user</param>
        /// <returns>CredentialResponse detailing the result of the CP login attempt</returns>
        private GateKeeper.Common.FindCredentialsResponse FindCredentials(string pin, bool background, bool credUI)
        {
            // FindCredentialsBluetoothCommon returns a response only when the request must stop:
            // Bluetooth authenticator off, access locked, background logon in credUI, or credUI
            // without a PIN. Null means every check passed.
            GateKeeper.Common.FindCredentialsResponse basicResult = FindCredentialsBluetoothCommon(background, credUI, pin);

            if (basicResult != null) { return basicResult; }

            // Falls through to PIN plus proximity login. A background request with an empty PIN
            // outside credUI passes the common checks and then ends with InvalidPIN from
            // FindCredentialsPinLogin.
            return FindCredentialsPinLogin(pin, credUI);
        }

        /// <summary>
        /// Main method for providing user credentials to the CP when a touch login is made
        /// If login is enabled presents the user with their credentials
        /// </summary>
        /// <param name="credUI">The logon is occurring in CredUI. Credentials will be limited to the logged on user</param>
        /// <param name="touchedDeviceId">device that was touched to login</param>
        /// <returns>CredentialResponse detailing the result of the CP login attempt</returns>
        private GateKeeper.Common.FindCredentialsResponse FindCredentialsTouchLogin(bool credUI, string touchedDeviceId)
        {
            // With an empty PIN the common check returns "PIN is required" whenever credUI is
            // true, so touch login can only go further outside credUI.
            GateKeeper.Common.FindCredentialsResponse basicResult = FindCredentialsBluetoothCommon(false, credUI, string.Empty);

            if (basicResult != null) { return basicResult; }

            // Returns null, not an error response, when touch login is not the configured method;
            // ReqHandler_FindCredentialsBluetoothTouchLogin turns null into a failed Result
            // reading "No valid credentials found".
            if (SettingsManager.ActiveLoginMethod != LoginMethod.TouchLogin) { return null; }

            if (string.IsNullOrEmpty(touchedDeviceId)) { return null; }

            // Calls the single-argument overload, which checks the lock, that the device exists in
            // the database, its owner and the owner's credentials.
            return FindCredentialsTouchLogin(touchedDeviceId);
        }

        /// <summary>
        /// Main method for providing user credentials to the CP when a Quick Return device has already been scanned
        /// If login is enabled presents the user with their credentials if their authenticator is nearby
        /// </summary>
        /// <param name="credUI">The logon is occurring in CredUI. Credentials will be limited to the logged on user</param>
        /// <param name="quickUnlockDeviceId">quick return device that was unlocked prior to showing CP</param>
        /// <returns>CredentialResponse detailing the result of the CP login attempt</returns>
        private GateKeeper.Common.FindCredentialsResponse FindCredentialsQuickReturnLogin(bool credUI, string quickUnlockDeviceId)
        {
            // Same empty-PIN trace as touch login: in credUI this returns the "PIN is required"
            // response, so quick return only goes further outside credUI.
            GateKeeper.Common.FindCredentialsResponse basicResult = FindCredentialsBluetoothCommon(false, credUI, string.Empty);

            if (basicResult != null) { return basicResult; }

            // Null when quick return is not the active method or when no device ID was supplied.
            if (SettingsManager.ActiveLoginMethod != LoginMethod.QuickReturn) { return null; }

            if (string.IsNullOrEmpty(quickUnlockDeviceId)) { return null; }

            // Every failure inside FindCredentialsQuickReturnTimeout yields null rather than an
            // error response.
            return FindCredentialsQuickReturnTimeout(quickUnlockDeviceId);
        }

        /// <summary>
        /// Main method for providing user credentials to the CP when an OTP code is provided
        /// If login is enabled presents the user with their credentials
        /// </summary>
        /// <param name="credUI">The logon is occurring in CredUI. Credentials will be limited to the logged on user</param>
        /// <param name="otpCode">The OTP code provided by the user</param>
        /// <returns>CredentialResponse detailing the result of the CP login attempt</returns>
        private GateKeeper.Common.FindCredentialsResponse FindCredentialsByOTPCode(bool credUI, Guid userID, string otpCode)
        {
            // Holds the credentials built for the user; it stays empty until the OTP check and
            // user lookup both pass.
            List<GateKeeper.Common.FindCredentialsResponseCredential> result = new List<GateKeeper.Common.FindCredentialsResponseCredential>();

            // An empty code is rejected before any lock or user check and is not counted as a
            // failed attempt.
            if (string.IsNullOrEmpty(otpCode))
            {
                return new GateKeeper.Common.FindCredentialsResponse()
                {
                    Message = ResourceManager.GetString(MessageCodes.PinIncorrect.ToString(), CurrentCultureInfo),
                    ResponseCode = LoginResponseCode.InvalidOTP
                };
            }

            // In credUI the caller's userID is replaced by the connected user's ID, so only the
            // connected OTP user can be authenticated. No connected user gives RequirePin; a
            // connected user without OTP gives ConnectedUserMustMatchPin.
            if (credUI)
            {
                if (CurrentUser == null)
                {
                    return new GateKeeper.Common.FindCredentialsResponse()
                    {
                        Message = ResourceManager.GetString(MessageCodes.InvalidUserOneID.ToString(), CurrentCultureInfo),
                        ResponseCode = LoginResponseCode.RequirePin
                    };
                }

                if (!CurrentUser.IsOTP)
                {
                    return new GateKeeper.Common.FindCredentialsResponse()
                    {
                        Message = ResourceManager.GetString(MessageCodes.InvalidUserOneID.ToString(), CurrentCultureInfo),
                        ResponseCode = LoginResponseCode.ConnectedUserMustMatchPin
                    };
                }

                userID = CurrentUser.UserID;
            }

            // While the failed-attempt lockout is active no code is validated at all.
            if (CurrentSettings.AccessLockState)
            {
                return new GateKeeper.Common.FindCredentialsResponse()
                {
                    Message = "Computer Access is Locked due to multiple failed login attempts",
                    ResponseCode = LoginResponseCode.LockComputerDisabled
                };
            }


            // Checks the code against userID, which in credUI is now the connected user's ID.
            if (!UserCredentialsManager.ValidateOTP(userID, otpCode))
            {
                // On a wrong code: log it masked, record a PinLoginFailed event, raise a warning
                // notification, add one failed attempt, then block this thread for one second
                // before answering, so each wrong code costs at least a second.
                LogHelper.Warn("OTP Login failed. OtpCode=" + CommonUtilities.MaskSecret(otpCode));

                DepositEventManager.DepositEvent(EventType.PinLoginFailed,
                    new LogDataObject()
                    {
                        Message = "Invalid OTP Code"
                    });

                NotificationsManager.DepositWarningMessage("Failed Login Attempt: Invalid OTP Code");

                FailedLoginManager.IncrementFailedLoginAttempts();

                System.Threading.Thread.Sleep(1000);

                return new GateKeeper.Common.FindCredentialsResponse()
                {
                    ResponseCode = LoginResponseCode.InvalidOTP,
                    Message = "The OTP code was not correct"
                };
            }

            // The user is loaded only after the code passes; an unknown ID gives UnknownUser with
            // a hint to check the email address.
            GateKeeper.DBSecure.Models.GKUser user = AsyncHelper.RunSync(() => DBAccessSecure.GetUserAsync(x => x.ID == userID));

            if (user != null)
            {
                // Passes the user with a null device and isOtp true, so BuildResponseCredential
                // sets DeviceID to Guid.Empty, DeviceType to Passphrase, and DeviceSecured and
                // PINExpired to false on each credential.
                result = ValidCredentialsForNearbyUsers(new List<(DBSecure.Models.GKUser user, DBSecure.Models.GKDevice device)?>() { (user, null) }, credUI, true);
            }
            else
            {
                return new GateKeeper.Common.FindCredentialsResponse()
                {
                    Message = "User not found",
                    Help = "Check the email address and try again",
                    ResponseCode = LoginResponseCode.UnknownUser
                };   
            }

            // Empty when the user has no Windows, Azure or Domain credential usable here, or when
            // building them threw.
            if (result.Count == 0)
            {
                LogHelper.Warn("Login failed - no valid credentials");

                return new GateKeeper.Common.FindCredentialsResponse()
                {
                    Message = ResourceManager.GetString(MessageCodes.NoValidCredentialsFound.ToString(), CurrentCultureInfo),
                    Help = ResourceManager.GetString(MessageCodes.RemoveAllKeysAndContactAdmin.ToString(), CurrentCultureInfo),
                    ResponseCode = LoginResponseCode.UnknownUser
                };
            }

            // A success resets the failed-login counter that the wrong-code branch raises.
            FailedLoginManager.ClearFailedLoginAttempts();

            LogHelper.Info("FoundCredentials");

            return new GateKeeper.Common.FindCredentialsResponse()
            {
                Credentials = result,
            };
        }

        /// <summary>
        /// Main method for providing user credentials to the CP when a smart card is detected
        /// </summary>
        /// <param name="pin">This method is called when the CP has a PIN from a smart card</param>
        /// <param name="credUI">The logon is occurring in CredUI. Credentials will be limited to the logged on user</param>
        /// <returns>CredentialResponse detailing the result of the CP login attempt</returns>
        private GateKeeper.Common.FindCredentialsResponse FindCredentialsSmartCard(string pin, bool credUI, bool isCPCall = true)
        {
            // isCPCall false, as used by FindCredentialsForConnectUserWithSmartcard, skips this
            // check, so a smart card can connect a user even when ActiveLoginMethod is None.
            if (isCPCall && SettingsManager.ActiveLoginMethod == LoginMethod.None)
            {
                return new GateKeeper.Common.FindCredentialsResponse()
                {
                    Message = "GateKeeper login is disabled",
                    ResponseCode = LoginResponseCode.PasswordLoginRequired
                };
            }


            // Checked before the PIN, so a locked computer gives the same answer whether or not a
            // PIN was sent.
            if (CurrentSettings.AccessLockState)
            {
                return new GateKeeper.Common.FindCredentialsResponse()
                {
                    Message = "Computer Access is Locked due to multiple failed login attempts",
                    ResponseCode = LoginResponseCode.LockComputerDisabled
                };
            }


            // A missing PIN returns PINRequired with no message and no failure bookkeeping, which
            // tells the provider to ask for one.
            if (string.IsNullOrEmpty(pin))
            {
                return new GateKeeper.Common.FindCredentialsResponse()
                {
                    ResponseCode = LoginResponseCode.PINRequired
                };
            }

            // Hashes the PIN and returns every SmartCard device whose stored hash matches. Several
            // cards may share a PIN, so the card itself is chosen below.
            List<GateKeeper.DBSecure.Models.GKDevice> validDevices = ValidDevicesPinHashMatch(pin, SmartCardDeviceTypes);

            // No card uses this PIN: log, record an event, notify, count a failed attempt and wait
            // one second before answering InvalidPIN.
            if(validDevices.Count == 0)
            {
                LogHelper.Warn(msg: "PIN login failed - no devices in db with matching PIN");

                DepositEventManager.DepositEvent(EventType.PinLoginFailed,
                    new LogDataObject()
                    {
                        Message = "No token exists for this PIN"
                    });

                NotificationsManager.DepositWarningMessage("Failed Login Attempt: No token exists for this PIN");

                FailedLoginManager.IncrementFailedLoginAttempts();

                System.Threading.Thread.Sleep(1000);

                return new GateKeeper.Common.FindCredentialsResponse()
                {
                    Message = ResourceManager.GetString(MessageCodes.PinIncorrect.ToString(), CurrentCultureInfo),
                    Help = ResourceManager.GetString(MessageCodes.PinCanBeFixed.ToString(), CurrentCultureInfo),
                    ResponseCode = LoginResponseCode.InvalidPIN
                };
            }

            GateKeeper.DBSecure.Models.GKDevice activeDevice = null;

            // Two ways to choose the card: a credUI call from the provider uses the connected
            // user's device identifier, while every other call uses the card stored by the last
            // scan.
            if (credUI && isCPCall)
            {
                ConnectedUser currentUser = CurrentUser;

                if(currentUser != null)
                {
                    // The connected user's device must be among the PIN matches and be a
                    // SmartCard; otherwise ConnectedUserMustMatchPin is returned.
                    string activeDeviceID = validDevices.FirstOrDefault(x => x.DeviceID == currentUser.DeviceIdentifier && x.Type == DeviceType.SmartCard)?.DeviceID;

                    if (string.IsNullOrEmpty(activeDeviceID))
                    {
                        return new GateKeeper.Common.FindCredentialsResponse()
                        {
                            Message = ResourceManager.GetString(MessageCodes.PinIncorrect.ToString(), CurrentCultureInfo),
                            Help = ResourceManager.GetString(MessageCodes.PinCanBeFixed.ToString(), CurrentCultureInfo),
                            ResponseCode = LoginResponseCode.ConnectedUserMustMatchPin
                        };
                    }

                    // Loads the full device record, whose GKUser supplies the owner below.
                    activeDevice = AsyncHelper.RunSync(() => DBAccessSecure.GetDeviceAsync(x => x.DeviceID == activeDeviceID && x.Type == DeviceType.SmartCard));
                }
                else
                {
                    return new GateKeeper.Common.FindCredentialsResponse()
                    {
                        Message = ResourceManager.GetString(MessageCodes.InvalidUserOneID.ToString(), CurrentCultureInfo),
                        Help = ResourceManager.GetString(MessageCodes.NotConnectedToUserOnePIN.ToString(), CurrentCultureInfo),
                        ResponseCode = LoginResponseCode.RequirePin
                    };
                }

            }
            else 
            {
                // Reads the card stored by FindSmartCard or
                // FindCredentialsForConnectUserWithSmartcard.
                GateKeeper.Common.NFCDevice nfcDeviceToValidate = GetCurrentSmartCard();

                // IsCurrentSmartCardValid also clears the stored card when it is missing, has no
                // ID or was scanned more than 60 seconds ago, so a stale scan must be repeated
                // before a PIN is accepted.
                if (!IsCurrentSmartCardValid(nfcDeviceToValidate))
                {
                    return new GateKeeper.Common.FindCredentialsResponse()
                    {
                        Message = "SmartCard not detected or scan has expired",
                        ResponseCode = LoginResponseCode.UnknownDevice
                    };
                }


                //credui is either kiosk mode or secondary u1 logon
                //in both cases validate that the smart card and pin combo matches 
                string activeDeviceID = validDevices.FirstOrDefault(x => x.DeviceID == nfcDeviceToValidate.DeviceID && x.Type == DeviceType.SmartCard)?.DeviceID;

                // The scanned card is not one of the cards matching this PIN, so the answer is
                // UnknownDevice; this branch records no event and counts no failed attempt.
                if (string.IsNullOrEmpty(activeDeviceID))
                {
                    return new GateKeeper.Common.FindCredentialsResponse()
                    {
                        Message = ResourceManager.GetString(MessageCodes.PinIncorrect.ToString(), CurrentCultureInfo),
                        Help = ResourceManager.GetString(MessageCodes.PinCanBeFixed.ToString(), CurrentCultureInfo),
                        ResponseCode = LoginResponseCode.UnknownDevice
                    };
                }

                activeDevice = AsyncHelper.RunSync(() => DBAccessSecure.GetDeviceAsync(x => x.DeviceID == activeDeviceID && x.Type == DeviceType.SmartCard));
            }

            // Reached when the database has no record for the chosen device ID.
            if (activeDevice == null)
            {
                if (pin != null)
                {
                    LogHelper.Warn(msg: "Login failed - no valid credentials");
                }

                return new GateKeeper.Common.FindCredentialsResponse()
                {
                    Message = ResourceManager.GetString(MessageCodes.PinIncorrect.ToString(), CurrentCultureInfo),
                    Help = ResourceManager.GetString(MessageCodes.PinCanBeFixed.ToString(), CurrentCultureInfo),
                    ResponseCode = LoginResponseCode.UnknownDevice
                };
            }

            // Looks up the owner through the device's GKUser; a missing user gives an Error
            // response.
            GateKeeper.DBSecure.Models.GKUser user = AsyncHelper.RunSync(() => DBAccessSecure.GetUserAsync(x => x.ID == activeDevice.GKUser.ID));

            if (user == null)
            {
                return new GateKeeper.Common.FindCredentialsResponse()
                {
                    Message = ResourceManager.GetString(MessageCodes.NoTokensOrKeysMatch.ToString(), CurrentCultureInfo),
                    Help = ResourceManager.GetString(MessageCodes.InserTokenOrConnectToNetwork.ToString(), CurrentCultureInfo),
                    ResponseCode = LoginResponseCode.Error
                };
            }

            // A single user/device pair, so the card's SecureKey and PINExpireTime flow into every
            // credential returned.
            List<GateKeeper.Common.FindCredentialsResponseCredential> result = ValidCredentialsForNearbyUsers(new List <(DBSecure.Models.GKUser user, DBSecure.Models.GKDevice device)?>() { (user, activeDevice) }, credUI);

            if (result.Count == 0)
            {
                LogHelper.Warn(msg: "Login failed - no valid credentials");

                return new GateKeeper.Common.FindCredentialsResponse()
                {
                    Message = ResourceManager.GetString(MessageCodes.NoValidCredentialsFound.ToString(), CurrentCultureInfo),
                    Help = ResourceManager.GetString(MessageCodes.RemoveAllKeysAndContactAdmin.ToString(), CurrentCultureInfo),
                    ResponseCode = LoginResponseCode.UnknownUser
                };
            }

            // Clears the failed-login count only after credentials were actually found.
            FailedLoginManager.ClearFailedLoginAttempts();

            LogHelper.Info("FoundCredentials");

            return new GateKeeper.Common.FindCredentialsResponse()
            {
                Credentials = result,
            };
        }

        /// <summary>
        /// Main method for providing user credentials to the CP when they are detected on IFDs
        /// If login is enabled presents the user with their credentials if their smart card is nearby
        /// 
        /// Smart Card stops chatting after a while, ifd is no longer able to transmit 
        /// even on clear framework - SC devices will need to touch the reader every ~ 45 hours
        /// </summary>
        /// <param name="credUI">The logon is occurring in CredUI. Credentials will be limited to the logged on user</param>
        /// <param name="nfcDevice">the smart card that was scanned</param>
        /// <returns>CredentialResponse detailing the result of the CP login attempt</returns>
        private GateKeeper.Common.FindCredentialsResponse FindSmartCard(bool credUI, GateKeeper.Common.NFCDevice nfcDevice)
        {
            // Read once at the start, so the PIN-required decision further down uses one value.
            LoginMethod activeLoginMethod = SettingsManager.ActiveLoginMethod;

            // Card-only lookup does not run in credUI; null makes the request handler reply "Smart
            // card not found".
            if (credUI)
            {
                return null;
            }


            // Only a scan from the last five seconds counts: a card scanned 4.2 seconds ago goes
            // on, one scanned 5.1 seconds ago returns null. The later PIN step allows the longer
            // 60-second window.
            if (nfcDevice == null || (DateTime.Now - nfcDevice.LastScanned).TotalSeconds > 5)
            {
                return null;
            }


            if (CurrentSettings.AccessLockState)
            {
                return new GateKeeper.Common.FindCredentialsResponse()
                {
                    Message = "Computer Access is Locked due to multiple failed login attempts",
                    ResponseCode = LoginResponseCode.LockComputerDisabled
                };
            }

            GateKeeper.DBSecure.Models.GKDevice activeDevice = null;

            // Looks the card up locally by its device ID, limited to SmartCard records.
            activeDevice = AsyncHelper.RunSync(() => DBAccessSecure.GetDeviceAsync(x => x.DeviceID == nfcDevice.DeviceID && x.Type == DeviceType.SmartCard));


            if (activeDevice == null)
            {
                LogHelper.Warn(msg: "Card not found in DB. Checking with Hub.");

                // Unknown locally: CPUserByDeviceIdOnHubAsync fetches the owning user from the hub
                // and replaces the local copy, after which the same lookup runs once more.
                if (AsyncHelper.RunSync(() => CPUserByDeviceIdOnHubAsync(nfcDevice.DeviceID)))
                {
                    LogHelper.Info(msg: "Found card in Hub");

                    activeDevice = AsyncHelper.RunSync(() => DBAccessSecure.GetDeviceAsync(x => x.DeviceID == nfcDevice.DeviceID && x.Type == DeviceType.SmartCard));
                }
                else
                {
                    LogHelper.Warn(msg: "Card not found in Hub");
                }
            }

            // Still unknown after the hub: the scan counts as a failed login attempt, with an
            // event and a warning notification.
            if (activeDevice == null)
            {
                DepositEventManager.DepositEvent(EventType.PinLoginFailed,
                    new LogDataObject
                    {
                        Message = "Invalid smartcard"
                    });

                NotificationsManager.DepositWarningMessage("Failed Login Attempt: Invalid smartcard");

                FailedLoginManager.IncrementFailedLoginAttempts();

                LogHelper.Warn(msg: "Smartcard login failed - no matching smartcard in db");

                return new GateKeeper.Common.FindCredentialsResponse()
                {
                    Message = ResourceManager.GetString(MessageCodes.NoTokensOrKeysMatch.ToString(), CurrentCultureInfo),
                    Help = ResourceManager.GetString(MessageCodes.InserTokenOrConnectToNetwork.ToString(), CurrentCultureInfo),
                    ResponseCode = LoginResponseCode.Error
                };
            }


            // Loads the owner; a card whose user is not found is handled like an unknown card,
            // including the failed-attempt count.
            GateKeeper.DBSecure.Models.GKUser user = AsyncHelper.RunSync(() => DBAccessSecure.GetUserAsync(x => x.ID == activeDevice.GKUser.ID));


            if (user == null)
            {
                DepositEventManager.DepositEvent(EventType.PinLoginFailed,
                    new LogDataObject
                    {
                        Message = "Invalid smartcard"
                    });

                NotificationsManager.DepositWarningMessage("Failed Login Attempt: Invalid smartcard");

                FailedLoginManager.IncrementFailedLoginAttempts();

                LogHelper.Warn(msg: "login failed - no matching smartcard in db");

                return new GateKeeper.Common.FindCredentialsResponse()
                {
                    Message = ResourceManager.GetString(MessageCodes.NoTokensOrKeysMatch.ToString(), CurrentCultureInfo),
                    Help = ResourceManager.GetString(MessageCodes.InserTokenOrConnectToNetwork.ToString(), CurrentCultureInfo),
                    ResponseCode = LoginResponseCode.Error
                };
            }

            // Unless touch login is active, a card alone never yields credentials: it is stored
            // for FindCredentialsSmartCard and the provider is told to ask for a PIN, with the
            // user's name as the message.
            if (activeLoginMethod != LoginMethod.TouchLogin)
            {
                SetCurrentSmartCard(nfcDevice, "FindSmartCard");

                //when logging in with the smart card only - kick back to CP to ask for PIN
                return new GateKeeper.Common.FindCredentialsResponse()
                {
                    ResponseCode = LoginResponseCode.PINRequired,
                    Message = user.Name
                };
            }

            //validate pin required timeout
            try
            {
                // Touch login with a positive PINRequiredTimeout needs an entry for this card in
                // NFCManager.PINRequiredTimeouts that is later than now; a missing entry or one at
                // or before now asks for a PIN. With a timeout of zero or less the card logs in
                // without a PIN.
                if (CurrentSettings.PINRequiredTimeout > 0)
                {
                    if (!NFCManager.PINRequiredTimeouts.TryGetValue(activeDevice.DeviceID, out DateTime pinRequiredTime) || pinRequiredTime <= DateTime.Now)
                    {
                        SetCurrentSmartCard(nfcDevice, "FindSmartCard");

                        //when logging in with the smart card only - kick back to CP to ask for PIN
                        return new GateKeeper.Common.FindCredentialsResponse()
                        {
                            ResponseCode = LoginResponseCode.PINRequired,
                            Message = user.Name
                        };
                    }
                }
            }
            catch (Exception)
            {
                // Any exception while checking the timeout also falls back to storing the card and
                // asking for a PIN.
                SetCurrentSmartCard(nfcDevice, "FindSmartCard");

                return new GateKeeper.Common.FindCredentialsResponse()
                {
                    ResponseCode = LoginResponseCode.PINRequired,
                    Message = user.Name
                };
            }

            // Reached only for touch login with no PIN needed; credentials are built for the
            // card's owner and device.
            List<GateKeeper.Common.FindCredentialsResponseCredential> result = ValidCredentialsForNearbyUsers(new List<(DBSecure.Models.GKUser user, DBSecure.Models.GKDevice device)?>() { (user, activeDevice) }, credUI);

            if (result.Count == 0)
            {
                LogHelper.Warn(msg: "Login failed - no valid credentials");

                return new GateKeeper.Common.FindCredentialsResponse()
                {
                    Message = ResourceManager.GetString(MessageCodes.NoValidCredentialsFound.ToString(), CurrentCultureInfo),
                    Help = ResourceManager.GetString(MessageCodes.RemoveAllKeysAndContactAdmin.ToString(), CurrentCultureInfo),
                    ResponseCode = LoginResponseCode.UnknownUser
                };
            }

            FailedLoginManager.ClearFailedLoginAttempts();

            LogHelper.Info("FoundCredentials");

            return new GateKeeper.Common.FindCredentialsResponse()
            {
                Credentials = result,
            };
        }

        /// <summary>
        /// Find a user by email and return their id and name
        /// </summary>
        /// <param name="email">user email</param>
        /// <returns>FindUserByEmailResponse</returns>
        private GateKeeper.Common.FindUserByEmailResponse FindUserByEmail(string email)
        {
            // Searches the local user store first; on a miss the hub is asked, and a user it
            // returns is written locally before the search is repeated.
            GateKeeper.DBSecure.Models.GKUser user = AsyncHelper.RunSync(() => UserManager.FindByEmail(email));

            if (user == null)
            {
                LogHelper.Info("Not found in DB. checking with hub");

                if (AsyncHelper.RunSync(() => CPUserByEmailOnHubAsync(email)))
                {
                    LogHelper.Info("Found email in hub");

                    user = AsyncHelper.RunSync(() => UserManager.FindByEmail(email));
                }
                else
                {
                    LogHelper.Info("Email not found in Hub");
                }
            }

            // HasOTPSecret only reports whether a secret is stored; the secret itself is not
            // returned.
            if (user != null)
            {
                return new GateKeeper.Common.FindUserByEmailResponse()
                {
                    Email = user.Email,
                    ID = user.ID,
                    Name = user.Name,
                    OTPVerified = user.OTPVerified,
                    HasOTPSecret = user.Secret != null
                };
            }
            // Null means neither the local store nor the hub knew the email;
            // ReqHandler_FindUserByEmail reports "No user found with that email".
            return null;
        }

        /// <summary>
        /// Main method for providing user credentials when connecting to a user with PIN
        /// </summary>
        /// <param name="pin">This method is called when the CP has detected a PIN</param>
        /// <returns>CredentialResponse detailing the result of the CP login attempt</returns>
        internal GateKeeper.Common.FindCredentialsResponse FindCredentialsForConnectUserWithPin(string pin)
        {
            // Runs PIN plus proximity login outside credUI, so any nearby user whose device
            // matches the PIN may be returned, not only the connected one.
            return FindCredentialsPinLogin(pin, false);
        }

        /// <summary>
        /// Main method for providing user credentials when connecting to a user with OTP
        /// </summary>
        /// <param name="id">OTP user</param>
        /// <param name="code">OTP code</param>
        /// <returns>CredentialResponse detailing the result of the CP login attempt</returns>
        internal GateKeeper.Common.FindCredentialsResponse FindCredentialsForConnectUserWithOtp(Guid id, string code)
        {
            // Outside credUI the supplied ID is used as given instead of the connected user's ID.
            return FindCredentialsByOTPCode(false, id, code);
        }

        /// <summary>
        /// Main method for providing user credentials when connecting to a user with SmartCard
        /// </summary>
        /// <param name="pin">This method is called when the CP has detected a SmartCard and PIN</param>
        /// <returns>CredentialResponse detailing the result of the CP login attempt</returns>
        internal GateKeeper.Common.FindCredentialsResponse FindCredentialsForConnectUserWithSmartcard(string pin)
        {
            // Takes the last card seen by the NFC manager; with none, the connect attempt fails
            // before any PIN check.
            GateKeeper.Common.NFCDevice nfcDevice = NFCManager.LastNFCDevice;

            if (nfcDevice == null)
            {
                return new GateKeeper.Common.FindCredentialsResponse()
                {
                    Message = "No SmartCard detected",
                    ResponseCode = LoginResponseCode.UnknownDevice
                };
            }

            // Copies only the ID and scan time into a new object, so the stored card is a separate
            // instance from the NFC manager's.
            var nfcDeviceToValidate = new GateKeeper.Common.NFCDevice()
            {
                DeviceID = nfcDevice.DeviceID,
                LastScanned = nfcDevice.LastScanned
            };

            // Stores the copy where the non-credUI branch of FindCredentialsSmartCard reads it;
            // that branch still rejects it if the scan is over 60 seconds old.
            SetCurrentSmartCard(nfcDeviceToValidate, "FindCredentialsForConnectUserWithSmartcard");

            // credUI false and isCPCall false: the disabled-login check is skipped and the PIN is
            // checked against the stored card.
            return FindCredentialsSmartCard(pin, false, false);
        }

        /// <summary>
        /// Common handling for Bluetooth Logons 
        /// </summary>
        /// <param name="background">If true the logon is occurring in the background (AutoLogon)</param>
        /// <param name="credUI">The logon is occurring in CredUI. Credentials will be limited to the logged on user</param>
        /// <param name="pin">This method is called when the CP has detected a PIN or button</param>
        /// <returns>FailedLoginResponse if a failure has occurred</returns>
        private GateKeeper.Common.FindCredentialsResponse FindCredentialsBluetoothCommon(bool background, bool credUI, string pin)
        {
            // Returns PasswordLoginRequired unless Bluetooth is among the configured authenticator
            // flags; this applies to the PIN, touch and quick-return paths alike.
            if (!CurrentSettings.AuthenticatorTypes.HasFlag(AuthenticatorType.Bluetooth))
            {
                return new GateKeeper.Common.FindCredentialsResponse()
                {
                    Message = "Invalid Authenticator Type",
                    ResponseCode = LoginResponseCode.PasswordLoginRequired
                };
            }

            if (CurrentSettings.AccessLockState)
            {
                return new GateKeeper.Common.FindCredentialsResponse()
                {
                    Message = "Computer Access is Locked due to multiple failed login attempts",
                    ResponseCode = LoginResponseCode.LockComputerDisabled
                };
            }

            // Background logon is refused inside credUI.
            if (credUI && background)
            {
                return new GateKeeper.Common.FindCredentialsResponse()
                {
                    Message = "Cannot use in cred UI",
                    ResponseCode = LoginResponseCode.PasswordLoginRequired
                };
            }

            // credUI needs a PIN; touch and quick return pass an empty one, so in credUI they stop
            // here with InvalidPIN.
            if (credUI && string.IsNullOrEmpty(pin))
            {
                return new GateKeeper.Common.FindCredentialsResponse()
                {
                    Message = "PIN is required",
                    ResponseCode = LoginResponseCode.InvalidPIN
                };
            }

            // Null tells the caller to go on with its own method-specific lookup.
            return null;
        }

        /// <summary>
        /// Finds credentials for a quick return timeout login
        /// </summary>
        /// <param name="quickUnlockDeviceId">device that unlock was triggered by</param>
        /// <returns>CredentialResponse detailing the result of the CP login attempt</returns>
        private GateKeeper.Common.FindCredentialsResponse FindCredentialsQuickReturnTimeout(string quickUnlockDeviceId)
        {

            // Holds just the quick-unlock device ID, in the set form ValidUsersForNearbyDevices
            // takes.
            HashSet<string> matchingDevices = new HashSet<string>();

            GateKeeper.Common.QuickUnlockObject quickUnlockDevice = BLEManager.QuickUnlockDevice;

            // The ID from the provider must equal the device BLEManager recorded for quick unlock;
            // a mismatch or a missing record ends with null.
            if (quickUnlockDevice == null || quickUnlockDevice.DeviceIdentifier == null || quickUnlockDevice.DeviceIdentifier != quickUnlockDeviceId)
            {
                return null;
            }

            // A record that BLEManager.HasQuickUnlockDeviceExpired reports as expired also gives
            // null.
            if (BLEManager.HasQuickUnlockDeviceExpired(quickUnlockDevice))
            {
                return null;
            }

            matchingDevices.Add(quickUnlockDevice.DeviceIdentifier);

            // Empty when the device's button is reported pressed, the device has no stored owner,
            // or the owner record is missing.
            List<(DBSecure.Models.GKUser user, DBSecure.Models.GKDevice device)?> matchingUsers = ValidUsersForNearbyDevices(matchingDevices);

            if (matchingUsers.Count == 0)
            {
                return null;
            }

            // Uses the default arguments: not credUI and not OTP.
            List<GateKeeper.Common.FindCredentialsResponseCredential> result = ValidCredentialsForNearbyUsers(matchingUsers);

            if (result.Count == 0)
            {
                return null;
            }

            FailedLoginManager.ClearFailedLoginAttempts();

            LogHelper.Info("FoundCredentials");

            return new GateKeeper.Common.FindCredentialsResponse()
            {
                Credentials = result,
            };
        }

        /// <summary>
        /// Finds credentials for a pin match login
        /// </summary>
        /// <param name="pin">PIN entered</param>
        /// <param name="credUI">sent from credential provider</param>
        /// <returns>CredentialResponse detailing the result of the CP login attempt</returns>
        private GateKeeper.Common.FindCredentialsResponse FindCredentialsPinLogin(string pin, bool credUI)
        {
            // An empty PIN is answered as an incorrect PIN without touching the failed-attempt
            // count.
            if (string.IsNullOrEmpty(pin))
            {
                return new GateKeeper.Common.FindCredentialsResponse()
                {
                    Message = ResourceManager.GetString(MessageCodes.PinIncorrect.ToString(), CurrentCultureInfo),
                    Help = ResourceManager.GetString(MessageCodes.PinCanBeFixed.ToString(), CurrentCultureInfo),
                    ResponseCode = LoginResponseCode.InvalidPIN
                };
            }

            if (CurrentSettings.AccessLockState)
            {
                return new GateKeeper.Common.FindCredentialsResponse()
                {
                    Message = "Computer Access is Locked due to multiple failed login attempts",
                    ResponseCode = LoginResponseCode.LockComputerDisabled
                };
            }

            // Fails early in credUI without a connected user; the connected user is checked again
            // after proximity is measured.
            if (credUI && CurrentUser == null)
            {
                return new GateKeeper.Common.FindCredentialsResponse()
                {
                    Message = ResourceManager.GetString(MessageCodes.InvalidUserOneID.ToString(), CurrentCultureInfo),
                    Help = ResourceManager.GetString(MessageCodes.NotConnectedToUserOnePIN.ToString(), CurrentCultureInfo),
                    ResponseCode = LoginResponseCode.RequirePin
                };
            }

            // Fails only when BLE is neither scanning nor has any adapter listed. With adapters
            // but no scanning it goes on, ValidNearbyDevices is skipped, and the not-in-range
            // failure follows.
            if (!BLEManager.IsScanning && BLEManager.BLEAdaptersList.Count() == 0)
            {
                LogHelper.Warn(msg: "PIN login failed - BLE not scanning");

                return new GateKeeper.Common.FindCredentialsResponse()
                {
                    Message = ResourceManager.GetString(MessageCodes.BLENotScanning.ToString(), CurrentCultureInfo),
                    Help = ResourceManager.GetString(MessageCodes.BLEStartScanning.ToString(), CurrentCultureInfo),
                    ResponseCode = LoginResponseCode.BLENotScanningAndWiFiNotConnected
                };
            }

            // Before matching the PIN, fetches from the hub the owners of scanned devices not yet
            // in the local database, so a newly assigned token can match; the true or false result
            // is not used.
            AsyncHelper.RunSync(() => CPUsersByDeviceIdsOnHubAsync());

            // Hashes the PIN and returns every device of the Bluetooth types (MIFARE, token,
            // beacon, phone, smart token) with that hash.
            List<GateKeeper.DBSecure.Models.GKDevice> validDevices = ValidDevicesPinHashMatch(pin, BLEDeviceTypes);

            if (validDevices.Count == 0)
            {
                LogHelper.Warn(msg: "PIN login failed - no devices in db with matching PIN");


                DepositEventManager.DepositEvent(EventType.PinLoginFailed,
                    new LogDataObject()
                    {
                        Message = "No token exists for this PIN"
                    });

                NotificationsManager.DepositWarningMessage("Failed Login Attempt: No token exists for this PIN");

                FailedLoginManager.IncrementFailedLoginAttempts();

                System.Threading.Thread.Sleep(1000);

                return new GateKeeper.Common.FindCredentialsResponse()
                {
                    Message = ResourceManager.GetString(MessageCodes.PinIncorrect.ToString(), CurrentCultureInfo),
                    Help = ResourceManager.GetString(MessageCodes.PinCanBeFixed.ToString(), CurrentCultureInfo),
                    ResponseCode = LoginResponseCode.InvalidPIN
                };
            }

            // Stays empty when BLE is not scanning, which leads to the not-in-range failure below.
            HashSet<string> nearbyDevices = new HashSet<string>();

            // Starts as Good; ValidNearbyDevices may add the BelowUnlockLevel and BelowLockLevel
            // flags.
            CredentialProviderManager.UnlockProbability unlockProbability = CredentialProviderManager.UnlockProbability.Good;

            if (BLEManager.IsScanning)
            {
                // Polls for up to five seconds until at least one PIN-matching device reaches an
                // unlock probability of 0.4.
                var nodeResult = ValidNearbyDevices(validDevices, CredentialProviderManager.PIN_UNLOCK_LEVEL);
                nearbyDevices = nodeResult.Item1;
                unlockProbability = nodeResult.Item2;
            }

            // No matching device is close enough: the failure is recorded as an event and a
            // notification, but unlike a wrong PIN it adds no failed attempt and does not sleep.
            if (nearbyDevices.Count == 0)
            {
                // BelowUnlockLevel is set when any reading for a matching device fell under 0.4,
                // so a weak signal is reported apart from a device that was not seen at all.
                string message = unlockProbability.HasFlag(UnlockProbability.BelowUnlockLevel) ? "Poor signal quality" : "Matching token not in range";

                DepositEventManager.DepositEvent(EventType.PinLoginFailed,
                    new LogDataObject()
                    {
                        Message = message
                    });

                NotificationsManager.DepositWarningMessage("Failed Login Attempt: " + message);

                if (unlockProbability.HasFlag(UnlockProbability.BelowUnlockLevel))
                {
                    LogHelper.Warn(msg: "PIN login failed - poor probability");

                    return new GateKeeper.Common.FindCredentialsResponse()
                    {
                        Message = ResourceManager.GetString(MessageCodes.PresenceSignalTooWeak.ToString(), CurrentCultureInfo),
                        Help = ResourceManager.GetString(MessageCodes.CoincidentDetection.ToString(), CurrentCultureInfo),
                        ResponseCode = LoginResponseCode.InsufficientUnlockProbability
                    };
                }

                LogHelper.Warn(msg: "PIN login failed - no devices in range with matching PIN");


                return new GateKeeper.Common.FindCredentialsResponse()
                {
                    Message = ResourceManager.GetString(MessageCodes.NoTokensInRange.ToString(), CurrentCultureInfo),
                    Help = ResourceManager.GetString(MessageCodes.NotInRangeWithComputer.ToString(), CurrentCultureInfo),
                    ResponseCode = LoginResponseCode.UnknownDevice
                };
            }

            // In credUI the result is narrowed to the connected user's device: if it is among the
            // nearby matches only it is kept, otherwise ConnectedUserMustMatchPin is returned.
            if (credUI)
            {
                if (CurrentUser != null)
                {
                    if (nearbyDevices.Contains(CurrentUser.DeviceIdentifier))
                    {
                        nearbyDevices = new HashSet<string>() { CurrentUser.DeviceIdentifier };
                    }
                    else
                    {
                        return new GateKeeper.Common.FindCredentialsResponse()
                        {
                            Message = ResourceManager.GetString(MessageCodes.InvalidUserOneID.ToString(), CurrentCultureInfo),
                            Help = ResourceManager.GetString(MessageCodes.NotConnectedToUserOnePIN.ToString(), CurrentCultureInfo),
                            ResponseCode = LoginResponseCode.ConnectedUserMustMatchPin
                        };
                    }
                }
                else
                {
                    return new GateKeeper.Common.FindCredentialsResponse()
                    {
                        Message = ResourceManager.GetString(MessageCodes.InvalidUserOneID.ToString(), CurrentCultureInfo),
                        Help = ResourceManager.GetString(MessageCodes.NotConnectedToUserOnePIN.ToString(), CurrentCultureInfo),
                        ResponseCode = LoginResponseCode.RequirePin
                    };
                }
            }

            // Maps nearby devices to owners, dropping devices whose button is pressed and keeping
            // one device per user.
            List<(DBSecure.Models.GKUser user, DBSecure.Models.GKDevice device)?> matchingUsers = ValidUsersForNearbyDevices(nearbyDevices);

            List<GateKeeper.Common.FindCredentialsResponseCredential> result = ValidCredentialsForNearbyUsers(matchingUsers, credUI: credUI);

            if (result.Count == 0)
            {
                if (pin != null)
                {
                    LogHelper.Warn(msg: "Login failed - no valid credentials");
                }

                return new GateKeeper.Common.FindCredentialsResponse()
                {
                    Message = ResourceManager.GetString(MessageCodes.NoValidCredentialsFound.ToString(), CurrentCultureInfo),
                    Help = ResourceManager.GetString(MessageCodes.RemoveAllKeysAndContactAdmin.ToString(), CurrentCultureInfo),
                    ResponseCode = LoginResponseCode.UnknownUser
                };
            }

            FailedLoginManager.ClearFailedLoginAttempts();

            LogHelper.Info("FoundCredentials");

            return new GateKeeper.Common.FindCredentialsResponse()
            {
                Credentials = result,
            };
        }

        /// <summary>
        /// Finds credentials for a touch login
        /// </summary>
        /// <param name="touchedDeviceId">device to login with</param>
        /// <returns>FindCredentialsResponse or null</returns>
        private GateKeeper.Common.FindCredentialsResponse FindCredentialsTouchLogin(string touchedDeviceId)
        {
            // Repeats the caller's empty-ID guard, so this overload also handles an empty ID when
            // called on its own.
            if (string.IsNullOrEmpty(touchedDeviceId))
            {
                return null;
            }

            if (CurrentSettings.AccessLockState)
            {
                return new GateKeeper.Common.FindCredentialsResponse()
                {
                    Message = "Computer Access is Locked due to multiple failed login attempts",
                    ResponseCode = LoginResponseCode.LockComputerDisabled
                };
            }

            HashSet<string> matchingDevices = new HashSet<string>() { touchedDeviceId };

            // Only confirms the device ID exists in the database; an unknown ID gets UnknownDevice
            // with the incorrect-PIN wording.
            HashSet<string> devicesExist = DevicesExistInDatabase(matchingDevices);

            if (devicesExist.Count == 0)
            {
                return new GateKeeper.Common.FindCredentialsResponse()
                {
                    Message = ResourceManager.GetString(MessageCodes.PinIncorrect.ToString(), CurrentCultureInfo),
                    Help = ResourceManager.GetString(MessageCodes.PinCanBeFixed.ToString(), CurrentCultureInfo),
                    ResponseCode = LoginResponseCode.UnknownDevice
                };
            }

            List<(DBSecure.Models.GKUser user, DBSecure.Models.GKDevice device)?> matchingUsers = ValidUsersForNearbyDevices(matchingDevices);

            // Null, not an error response, when the device's button is pressed or no owner record
            // is found.
            if (matchingUsers.Count == 0)
            {
                return null;
            }

            // Default arguments: the touch path builds credentials as not credUI and not OTP.
            List<GateKeeper.Common.FindCredentialsResponseCredential> result = ValidCredentialsForNearbyUsers(matchingUsers);

            if (result.Count == 0)
            {
                return new GateKeeper.Common.FindCredentialsResponse()
                {
                    Message = ResourceManager.GetString(MessageCodes.NoValidCredentialsFound.ToString(), CurrentCultureInfo),
                    Help = ResourceManager.GetString(MessageCodes.RemoveAllKeysAndContactAdmin.ToString(), CurrentCultureInfo),
                    ResponseCode = LoginResponseCode.UnknownUser
                };
            }

            FailedLoginManager.ClearFailedLoginAttempts();

            LogHelper.Info("FoundCredentials");

            return new GateKeeper.Common.FindCredentialsResponse()
            {
                Credentials = result,
            };

        }

        /// <summary>
        /// Retrieves all valid devices from the db where any of the PIN's matches hash in the db 
        /// </summary>
        /// <returns>matching database devices</returns>
        private List<DBSecure.Models.GKDevice> ValidDevicesPinHashMatch(string pin, List<DeviceType> deviceTypes)
        {
            // Hashes the candidate with the same CommonUtilities.ComputeHash that UpdatePIN uses
            // to store hashes; matching is left to PINHashCheckAsync, limited to the given device
            // types.
            byte[] pinHash = CommonUtilities.ComputeHash(pin);

            // The query result is turned into a list; an empty list means no device of those types
            // uses this PIN.
            return AsyncHelper.RunSync(() =>
            {
                return DBAccessSecure.PINHashCheckAsync(pinHash, deviceTypes);
            }).ToList();
        }

        /// <summary>
        /// Waits for a duration of time for node data to stabilize
        /// </summary>
        /// <param name="devices">devices from the database</param>
        /// <returns>a tuple with nearby devices and unlock probability</returns>
        private (HashSet<string>, UnlockProbability) ValidNearbyDevices(List<DBSecure.Models.GKDevice> devices, double unlockSetting)
        {
            HashSet<string> nearbyDevices = new HashSet<string>();

            UnlockProbability unlockProbability = UnlockProbability.Good;

            // Elapsed time is measured from here; total starts at zero, so at least one pass
            // always runs.
            DateTime start = DateTime.Now;

            double total = 0;

            // Repeats until a device is found or five seconds pass. Each pass sleeps 250 ms even
            // when it found a device, so even a first-pass match takes about a quarter second.
            while (total < MAX_FIND_CREDS_TIME && nearbyDevices.Count < 1)
            {
                // Adapters are fetched again on every pass, so one added or removed during the
                // wait is picked up.
                IEnumerable<BLE.IBLEAdapter> activeAdapters = BLEManager.FindAllActiveAdapters();

                foreach (BLE.IBLEAdapter bleAdapter in activeAdapters)
                {
                    // Every DeviceType value is tried for every device, not only the device's own
                    // type, so a reading recorded under any type counts.
                    foreach (DeviceType deviceType in (DeviceType[])Enum.GetValues(typeof(DeviceType)))
                    {
                        foreach (GateKeeper.DBSecure.Models.GKDevice device in devices)
                        {
                            // The cutoff passed is six seconds before now; a null reading changes
                            // neither the result set nor the flags.
                            double? range = AIManager.GetUnlockProbability(bleAdapter, deviceType, device.DeviceID, DateTime.Now - TimeSpan.FromSeconds(LOGIN_LAST_SEEN_THRESH));

                            if (range != null)
                            {
                                // Example with the PIN level 0.4 and a LockSensitivity of 0.2: a
                                // reading of 0.55 adds the device; 0.3 sets only BelowUnlockLevel;
                                // 0.15 sets both BelowUnlockLevel and BelowLockLevel.
                                if (range >= unlockSetting)
                                {
                                    nearbyDevices.Add(device.DeviceID);
                                }

                                if (range < unlockSetting)
                                {
                                    // Flags accumulate across devices, adapters and passes and are
                                    // never cleared, so a weak reading on an early pass stays
                                    // flagged even if the device is found later.
                                    unlockProbability |= UnlockProbability.BelowUnlockLevel;
                                }

                                if (range <= CurrentSettings.LockSensitivity)
                                {
                                    unlockProbability |= UnlockProbability.BelowLockLevel;
                                }
                            }
                        }
                    }
                }

                // Pauses a quarter second between passes before reading again.
                System.Threading.Thread.Sleep(250);

                // total is wall-clock seconds since the first pass, so time spent in the
                // probability queries also counts toward the five-second limit.
                total = (DateTime.Now - start).TotalSeconds;
            }

            // Returns the IDs found and the combined flags; FindCredentialsPinLogin only looks at
            // the flags when the set is empty.
            return (nearbyDevices, unlockProbability);
        }

        /// <summary>
        /// Gets a list of users who own the detected devices
        /// </summary>
        /// <param name="nearbyDevices">devices that were detected by configured authenticators</param>
        /// <returns>matching user ids</returns>
        private List<(DBSecure.Models.GKUser user, DBSecure.Models.GKDevice device)?> ValidUsersForNearbyDevices (HashSet<string> nearbyDevices)
        {
            // Nullable tuples match the shape ValidCredentialsForNearbyUsers takes; this method
            // only adds non-null entries.
            List<(DBSecure.Models.GKUser user, DBSecure.Models.GKDevice device)?> result = new List<(DBSecure.Models.GKUser user, DBSecure.Models.GKDevice device)?>();

            IEnumerable<BLE.IBLEAdapter> activeAdapters = BLEManager.FindAllActiveAdapters();

            List<string> devicesToRead = new List<string>();

            // A device whose button AIManager reports pressed on any adapter under any DeviceType
            // is left out, so it yields no user here.
            foreach (string deviceID in nearbyDevices)
            {
                bool isButtonPressed = false;

                foreach (BLE.IBLEAdapter bleAdapter in activeAdapters)
                {
                    foreach (DeviceType deviceType in (DeviceType[])Enum.GetValues(typeof(DeviceType)))
                    {
                        if (AIManager.IsButtonPressed(bleAdapter, deviceType, deviceID))
                        {
                            isButtonPressed = true;
                            // Stops checking further types, and then further adapters, as soon as
                            // one reports a press.
                            break;
                        }
                    }

                    if (isButtonPressed) { break; }
                }

                if (!isButtonPressed)
                {
                    devicesToRead.Add(deviceID);
                }
            }

            // Nothing left to read: the empty list is what callers treat as no user found.
            if (devicesToRead.Count == 0)
            {
                return result;
            }

            //Get the database device records for nearby devices
            List<DBSecure.Models.GKDevice> nearbyDevicesInDatabase = new List<DBSecure.Models.GKDevice>();

            foreach (string deviceId in devicesToRead) {
                // Fetches each device one at a time with the second argument true; devices without
                // a linked GKUser are skipped.
                var device = AsyncHelper.RunSync(() => DBAccessSecure.GetDeviceAsync(x => x.DeviceID == deviceId, true));

                if(device?.GKUser != null)
                {
                    nearbyDevicesInDatabase.Add(device);
                }
            }

            if (nearbyDevicesInDatabase.Count == 0)
            {
                return result;
            }

            //fetch users linked to the above devices
            List<Guid> userIds = nearbyDevicesInDatabase.Select(d => d.GKUser.ID).Distinct().ToList();

            // Loads all owners in one query and indexes them by ID; ToDictionary throws if the
            // same ID appears twice in the result.
            var userLookUp = AsyncHelper.RunSync(() => DBAccessSecure.GetUsersAsync(x => userIds.Contains(x.ID))).ToDictionary(u => u.ID);

            foreach (DBSecure.Models.GKDevice nearbyDevice in nearbyDevicesInDatabase)
            {
                // userLookUp is a dictionary that maps user IDs to user objects
                if (userLookUp.TryGetValue(nearbyDevice.GKUser.ID, out var user))
                {
                    // Keeps only the first device seen for each user, so two nearby tokens of one
                    // person give one pair and one set of credentials.
                    if (!result.Any(x => x.Value.user.ID == user.ID))
                    {
                        result.Add((user, nearbyDevice));
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Gets a list of user credentials validated for matching user/device pairs
        /// </summary>
        /// <param name="nearbyUsers">list of user, device tuples</param>
        /// <returns>user credentials</returns>
        private List<GateKeeper.Common.FindCredentialsResponseCredential> ValidCredentialsForNearbyUsers(List<(DBSecure.Models.GKUser user, DBSecure.Models.GKDevice device)?> nearbyUsers, bool credUI = false, bool isOtp = false)
        {
            // Concatenates the credentials of every user in input order; null entries and users
            // with no credentials add nothing.
            List<GateKeeper.Common.FindCredentialsResponseCredential> result = new List<GateKeeper.Common.FindCredentialsResponseCredential>();

            foreach (var userTuple in nearbyUsers)
            {                
                if (userTuple.HasValue)
                {
                    GateKeeper.DBSecure.Models.GKUser u = userTuple.Value.user;
                    GateKeeper.DBSecure.Models.GKDevice d = userTuple.Value.device;

                    // Each user's list is already sorted by FilterCredentialsResponse, and the
                    // combined list is not sorted again, so tiles stay grouped by user.
                    var creds = ValidCredentialsForNearbyUser(u, d, credUI, isOtp);

                    if (creds != null && creds.Count > 0)
                    {
                        result.AddRange(creds);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Gets a list of user credentials validated for a matching user/device pair
        /// </summary>
        /// <param name="user">user</param>
        /// <param name="device">device</param>
        /// <param name="credUI">if true the call comes from credentialUI</param>
        /// <returns>user credentials</returns>
        private List<GateKeeper.Common.FindCredentialsResponseCredential> ValidCredentialsForNearbyUser(GateKeeper.DBSecure.Models.GKUser user, GateKeeper.DBSecure.Models.GKDevice device, bool credUI = false, bool isOtp = false)
        {
            // Filled as credentials are built; the catch below returns whatever was gathered
            // before an exception, unsorted.
            List<GateKeeper.Common.FindCredentialsResponseCredential> proposedCredentials = new List<GateKeeper.Common.FindCredentialsResponseCredential>();

            try
            {
                bool isKiosk = this.SettingsManager.IsKiosk;

                // Kiosk mode outside credUI ignores the user's own credentials and returns one
                // tile for the shared computer account: the registry computer ID as credential ID,
                // the decrypted computer password, no password prompt, and IsKiosk set.
                if (!credUI && isKiosk)
                {
                    proposedCredentials.Add(BuildResponseCredential(user, device, RegistryAccess.ReadComputerID(), CurrentSettings.ComputerUsername, CurrentSettings.ComputerDomain, CryptoService.Decrypt(CurrentSettings.ComputerPassword), false, true, isOtp));

                    return FilterCredentialsResponse(proposedCredentials);
                }

                // Reloads the user with the second argument true so its Credentials collection is
                // present; a null user or collection yields an empty list.
                var fullUser = AsyncHelper.RunSync(() => DBAccessSecure.GetUserAsync(x => x.ID == user.ID, true));

                if (fullUser?.Credentials == null)
                {
                    return proposedCredentials;
                }

                // Keeps only Windows, Azure and Domain credentials.
                var loginCredentials = fullUser.Credentials.Where(c => LoginTypeCredentials.Contains(c.Type));

                if(!loginCredentials.Any())
                {
                    return proposedCredentials;
                }

                // credUI offers every login credential, including Azure ones whatever their
                // domain.
                if (credUI)
                {
                    foreach (GateKeeper.DBSecure.Models.GKCredential credential in loginCredentials)
                    {
                        // When the decrypted secret reads "azuread" in any letter case, the tile's
                        // domain becomes "azuread"; otherwise the stored domain is used.
                        string domain = credential.Secret != null && CryptoService.Decrypt(credential.Secret).ToLower() == "azuread"
                            ? "azuread"
                            : credential.Domain;

                        // RequirePasswordForLogin is evaluated per username, so each tile may
                        // differ in whether it asks for a password.
                        proposedCredentials.Add(BuildResponseCredential(user, device, credential.ID, credential.Username, domain,
                            CryptoService.Decrypt(credential.Password), RequirePasswordForLogin(credential.Username), isKiosk, isOtp));
                    }

                    return FilterCredentialsResponse(proposedCredentials);
                }

                foreach (GateKeeper.DBSecure.Models.GKCredential credential in loginCredentials)
                {
                    // Outside credUI an Azure credential is skipped unless its domain is this
                    // machine's name, ignoring case, or "."; on machine PC1, domains "pc1" and "."
                    // pass while "OTHER" is skipped.
                    if (credential.Type == CredentialType.Azure)
                    {
                        if (!string.Equals(credential.Domain, Environment.MachineName, StringComparison.OrdinalIgnoreCase) && credential.Domain != ".")
                        {
                            continue;
                        }
                    }

                    string domain = credential.Secret != null && CryptoService.Decrypt(credential.Secret).ToLower() == "azuread"
                        ? "azuread"
                        : credential.Domain;

                    proposedCredentials.Add(BuildResponseCredential(user, device, credential.ID, credential.Username, domain,
                        CryptoService.Decrypt(credential.Password), RequirePasswordForLogin(credential.Username), isKiosk, isOtp));
                }

                return FilterCredentialsResponse(proposedCredentials);
            }
            catch (Exception)
            {
                // Any exception returns the credentials gathered so far instead of propagating to
                // the caller.
                return proposedCredentials;
            }
        }

        /// <summary>
        /// Builds one tile from a user, an optional device and plain credential values. A null
        /// device, as on the OTP path, gives DeviceID Guid.Empty, DeviceType Passphrase, and
        /// DeviceSecured and PINExpired false. PINExpired is true only once PINExpireTime is in the
        /// past; a PIN set without a reset period carries DateTime.MaxValue and never expires.
        /// Phone app fields are fixed to not registered with DateTime.MinValue as prompt date.
        /// </summary>
        private static GateKeeper.Common.FindCredentialsResponseCredential BuildResponseCredential(GateKeeper.DBSecure.Models.GKUser user, GateKeeper.DBSecure.Models.GKDevice device, Guid credentialId, string username, string domain, string password, bool requirePassword, bool isKiosk, bool isOtp)
        {
            // A device counts as secured once a SecureKey is stored on it, as UpdateSecureKey
            // does.
            bool deviceSecured = device != null && device.SecureKey != null;
            bool pinExpired = device != null && device.PINExpireTime < DateTime.Now;
            Guid deviceId = device != null ? device.ID : Guid.Empty;
            DeviceType deviceType = device != null ? device.Type : DeviceType.Passphrase;

            return new GateKeeper.Common.FindCredentialsResponseCredential()
            {
                DisplayName = user.Name,
                CredentialID = credentialId,
                UserID = user.ID,
                DeviceID = deviceId,
                Credential = new NetworkCredential()
                {
                    UserName = username,
                    Domain = domain,
                    Password = password
                },
                DeviceType = deviceType,
                DeviceSecured = deviceSecured,
                PINExpired = pinExpired,
                RequirePassword = requirePassword,
                IsKiosk = isKiosk,
                IsOtp = isOtp,
                PhoneAppRegistered = false,
                PhoneAppRegistrationPromptDate = DateTime.MinValue
            };
        }

        /// <summary>
        /// Gets a list of devices identifiers that are in the database
        /// </summary>
        /// <param name="nearbyDevices">devices that were detected by configured authenticators</param>
        /// <returns>database devices</returns>
        private HashSet<string> DevicesExistInDatabase(HashSet<string> nearbyDevices)
        {
            // Copies the IDs into a list for the query predicate and returns only the IDs the
            // database holds, without duplicates.
            List<string> ids = nearbyDevices.ToList();

            return new HashSet<string>(AsyncHelper.RunSync(() => DBAccessSecure.GetDevicesAsync(x => ids.Contains(x.DeviceID))).Select(d => d.DeviceID));
        }

        /// <summary>
        /// Determine if we need to display the password field
        /// </summary>
        /// <returns>true if we should request the password, otherwise false</returns>
        private bool RequirePasswordForLogin(string username)
        {
            //if the computer is set never require the password
            if (CurrentSettings.RequirePassword == RequirePassword.Never)
            {
                return false;
            }

            //if the computer is set to require the password return true
            if (CurrentSettings.RequirePassword == RequirePassword.Always)
            {
                return true;
            }

            //by default return the password if no user is logged in (Mono has no WTS sessions to ask: no user counts as logged in)
            return Type.GetType("Mono.Runtime") != null || !NativeMethods.IsUserLoggedIn(username);
        }

        /// <summary>
        /// Ranks a credential's domain for tile order after MachineDomainUtilities.NormalizeDomain,
        /// ignoring case: 2 when the machine logs on locally and the domain equals the machine
        /// name, 1 when the machine is domain-joined and the domain equals the joined domain,
        /// otherwise 0. Blank domains rank 0.
        /// </summary>
        private int GetDomainMatchRank(string credentialDomain)
        {
            if (string.IsNullOrWhiteSpace(credentialDomain))
            {
                return 0;
            }

            LogonAuthority authority = MachineDomainUtilities.LogonAuthority;
            string joinedDomain = MachineDomainUtilities.JoinedDomain;
            string normalizedCredentialDomain = MachineDomainUtilities.NormalizeDomain(credentialDomain);
            string normalizedLocalDomain = MachineDomainUtilities.NormalizeDomain(Environment.MachineName);

            if (authority == LogonAuthority.LocalMachine &&
                string.Equals(normalizedCredentialDomain, normalizedLocalDomain, StringComparison.OrdinalIgnoreCase))
            {
                return 2;
            }

            // Only checked when the logon authority is Domain and a joined domain name is known.
            if (authority == LogonAuthority.Domain && !string.IsNullOrEmpty(joinedDomain))
            {
                string normalizedJoinedDomain = MachineDomainUtilities.NormalizeDomain(joinedDomain);
                if (string.Equals(normalizedCredentialDomain, normalizedJoinedDomain, StringComparison.OrdinalIgnoreCase))
                {
                    return 1;
                }
            }

            return 0;
        }

        /// <summary>
        /// Sort and filter credentials. This will determine the order Windows displays tiles AND
        /// which credential to choose in the case of duplicates
        /// </summary>
        /// <param name="responseCredentials">proposed credentials</param>
        /// <returns>filtered FindCredentialsResponse</returns>
        private List<GateKeeper.Common.FindCredentialsResponseCredential> FilterCredentialsResponse(List<GateKeeper.Common.FindCredentialsResponseCredential> responseCredentials)
        {
            // Orders by rank, highest first, then by domain and username ignoring case; nothing is
            // removed, so matching username and domain pairs all remain. Example: a joined-domain
            // credential (rank 1) comes first, then azuread\amy before PC9\bob, both rank 0 and
            // compared by domain.
            return responseCredentials
                .OrderByDescending(r => GetDomainMatchRank(r.Credential.Domain))
                .ThenBy(r => r.Credential.Domain, StringComparer.OrdinalIgnoreCase)
                .ThenBy(r => r.Credential.UserName, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Validate admin access based on admin password
        /// </summary>
        /// <returns>UpdateResponse</returns>
        internal GateKeeper.Common.UpdateResponse ValidateAdminAccess(string password)
        {
            // A null or empty password fails without a database call.
            if (!string.IsNullOrEmpty(password))
            {
                // The admin password is hashed and compared against SuperUser devices only,
                // reusing the PIN hash lookup.
                byte[] pinHash = CommonUtilities.ComputeHash(password);

                var devicesInDatabase = AsyncHelper.RunSync(() =>
                {
                    return DBAccessSecure.PINHashCheckAsync(pinHash, new List<DeviceType> { DeviceType.SuperUser });
                });

                if (devicesInDatabase.Any())
                {
                    // If several SuperUser devices share the hash, the first one returned is
                    // recorded as the admin who logged in.
                    var device = devicesInDatabase.First();

                    LogHelper.Info("Found SuperUser");

                    AsyncHelper.RunSync(() =>
                    {
                        // Writes an AdminLogin event straight to the database with that device's
                        // UserID before reporting success.
                        return DBAccessSecure.AddAsync<GateKeeper.DBSecure.Models.GKEvent>(new DBSecure.Models.GKEvent()
                        {
                            EventType = EventType.AdminLogin,
                            UserID = device.UserID
                        });
                    });

                    return new GateKeeper.Common.UpdateResponse()
                    {
                        Success = true
                    };
                }
            }

            return new GateKeeper.Common.UpdateResponse()
            {
                Message = "Not a valid admin access password"
            };
        }

        /// <summary>
        /// Validate admin access based on recovery password
        /// </summary>
        /// <returns>UpdateResponse</returns>
        internal GateKeeper.Common.UpdateResponse ValidateRecoveryCode(string recoveryCode)
        {
            if (!string.IsNullOrEmpty(recoveryCode))
            {
                // The recovery code is looked up locally by its hash.
                byte[] recoveryCodeHash = CommonUtilities.ComputeHash(recoveryCode);

                var user = AsyncHelper.RunSync(() =>
                {
                    return DBAccessSecure.GetUserWithRecoveryCodeAsync(recoveryCodeHash);
                });

                if (user == null)
                {
                    // The hub is queried with the plain code; when it returns a user, that user is
                    // written locally and the hash lookup is repeated.
                    if (AsyncHelper.RunSync(() => CPUserByRecoveryCodeOnHubAsync(recoveryCode)))
                    {
                        LogHelper.Info("Recovery code found in Hub");
                        user = AsyncHelper.RunSync(() => DBAccessSecure.GetUserWithRecoveryCodeAsync(recoveryCodeHash));
                    }
                    else
                    {
                        LogHelper.Warn("No User found in Hub");
                    }
                }

                if (user != null)
                {
                    LogHelper.Info("Logging in with recovery code");

                    // A successful recovery login is recorded as an event for the user and raised
                    // as a warning notification.
                    DepositEventManager.DepositEvent(EventType.RecoveryCodeLogin, user.ID);

                    NotificationsManager.DepositWarningMessage("Recovery Code was used to login");

                    return new GateKeeper.Common.UpdateResponse()
                    {
                        Success = true
                    };
                }
            }

            return new GateKeeper.Common.UpdateResponse()
            {
                Message = "Not a valid recovery code"
            };
        }

        /// <summary>
        /// Update PIN for a device
        /// </summary>
        /// <param name="deviceID">device id</param>
        /// <param name="oldPIN">old PIN</param>
        /// <param name="newPIN">new PIN</param>
        /// <returns>UpdateResponse</returns>
        internal GateKeeper.Common.UpdateResponse UpdatePIN(Guid deviceID, string oldPIN, string newPIN)
        {
            // Checks run in order: device exists, old PIN given, new PIN given, PINs differ, old
            // PIN hash matches, new PIN meets the PIN policy; the first failure is returned. An
            // unknown device gets the same mismatch message as a wrong old PIN.
            var device = AsyncHelper.RunSync(() =>
            {
                return DBAccessSecure.GetDeviceAsync(x => x.ID == deviceID);
            });

            if (device == null)
            {
                return new GateKeeper.Common.UpdateResponse()
                {
                    Success = false,
                    Message = ResourceManager.GetString(MessageCodes.PinMismatch.ToString(), CurrentCultureInfo)
                };
            }

            if (string.IsNullOrEmpty(oldPIN))
            {
                return new GateKeeper.Common.UpdateResponse()
                {
                    Success = false,
                    Message = "Please enter your current PIN."
                };
            }

            if (string.IsNullOrEmpty(newPIN))
            {
                return new GateKeeper.Common.UpdateResponse()
                {
                    Success = false,
                    Message = ResourceManager.GetString(MessageCodes.PinNotSpecified.ToString(), CurrentCultureInfo)
                };
            }

            if (oldPIN == newPIN)
            {
                return new GateKeeper.Common.UpdateResponse()
                {
                    Success = false,
                    Message = ResourceManager.GetString(MessageCodes.NewPinSameAsOldPin.ToString(), CurrentCultureInfo)
                };
            }

            byte[] currentPINHash = CommonUtilities.ComputeHash(oldPIN);
            byte[] newPINHash = CommonUtilities.ComputeHash(newPIN);

            // A device with no stored hash is treated as a wrong old PIN.
            if (device.PINHash == null || !device.PINHash.SequenceEqual(currentPINHash))
            {
                return new GateKeeper.Common.UpdateResponse()
                {
                    Success = false,
                    Message = ResourceManager.GetString(MessageCodes.PinMismatch.ToString(), CurrentCultureInfo)
                };
            }

            var currentPinSettings = CurrentPinSettings;

            // CurrentPinSettings.ValidatePIN applies the configured PIN rules to the new PIN.
            if (!currentPinSettings.ValidatePIN(newPIN))
            {
                return new GateKeeper.Common.UpdateResponse()
                {
                    Success = false,
                    Message = ResourceManager.GetString(MessageCodes.UnsecuredPin.ToString(), CurrentCultureInfo)
                };
            }

            // Without a reset period the PIN never expires; with ResetRequiredDays of 90, a PIN
            // set now expires 90 days from now, after which BuildResponseCredential marks it
            // expired.
            DateTime pinExpireTime = DateTime.MaxValue;

            if (currentPinSettings.ResetRequiredDays > 0)
            {
                pinExpireTime = DateTime.Now + TimeSpan.FromDays(currentPinSettings.ResetRequiredDays);
            }

            // The device object is changed in memory first so the hub calls below send the new
            // hash; the local database is written only after the hub accepts it.
            device.PINHash = newPINHash;
            device.PINExpireTime = pinExpireTime;
            device.PINResetTime = DateTime.Now;

            // The hub checks whether the new hash is already in use; only a 409 Conflict blocks
            // the change, while a null result or any other status goes on.
            var pinHashCheckResult = AsyncHelper.RunSync(() => Server.PinHashCheck(device.GKUser.ID, device, true));

            if (pinHashCheckResult != null)
            {
                if (pinHashCheckResult.StatusCode == HttpStatusCode.Conflict)
                {
                    return new GateKeeper.Common.UpdateResponse()
                    {
                        Success = false,
                        Message = ResourceManager.GetString(MessageCodes.PinAlreadyUsed.ToString(), CurrentCultureInfo)
                    };
                }
            }

            // A failed hub upload stops here with ConnectionFailed and leaves the local database
            // row as it was.
            if (!AsyncHelper.RunSync(() => Server.PutDevice(device.GKUser.ID, device, true)))
            {
                return new GateKeeper.Common.UpdateResponse()
                {
                    Success = false,
                    Message = ResourceManager.GetString(MessageCodes.ConnectionFailed.ToString(), CurrentCultureInfo)
                };
            }

            AsyncHelper.RunSync(() => DBAccessSecure.UpdateDeviceAsync(device));

            // Logs the user name and serial number, not the PIN.
            LogHelper.Info("PIN Reset::User::" + device.GKUser.Name + "::SrNum::" + device.SerialNumber);

            return new GateKeeper.Common.UpdateResponse()
            {
                Success = true,
                Message = ResourceManager.GetString(MessageCodes.PinUpdated.ToString(), CurrentCultureInfo)
            };
        }

        /// <summary>
        /// Runs a Bluetooth secure key exchange for one of a user's devices and stores the key on
        /// the hub and then locally. Requires the enterprise setting and an online hub; only
        /// BluetoothToken, SmartToken and BluetoothMIFARE devices qualify. Any exception is logged
        /// and reported as a generic error.
        /// </summary>
        internal GateKeeper.Common.UpdateResponse UpdateSecureKey(Guid userId, Guid deviceId)
        {
            try
            {
                if (!CurrentSettings.IsEnterprise)
                {
                    return new GateKeeper.Common.UpdateResponse() { Message = "Secure key exchange is only supported for enterprise.", Success = false };
                }

                if (Server.HubInfo.Status != ServerStatus.Online)
                {
                    return new GateKeeper.Common.UpdateResponse() { Message = "Must be connected to HUB", Success = false };
                }

                LogHelper.Info("Attempting secure key exchange...");

                // Loads the user with devices included so the target device can be found among
                // them.
                var user = AsyncHelper.RunSync(() => DBAccessSecure.GetUserAsync(x => x.ID == userId, includeDevices: true));

                if (user == null)
                {
                    return new GateKeeper.Common.UpdateResponse() { Message = "User not found", Success = false };
                }

                if (user.Devices == null || !user.Devices.Any(x => x.ID == deviceId))
                {
                    return new GateKeeper.Common.UpdateResponse() { Message = "Device not found for user", Success = false };
                }
                else
                {
                    var device = user.Devices.FirstOrDefault(x => x.ID == deviceId);

                    if (device.Type != DeviceType.BluetoothToken && device.Type != DeviceType.SmartToken && device.Type != DeviceType.BluetoothMIFARE)
                    {
                        return new GateKeeper.Common.UpdateResponse() { Message = "Device type not supported for secure key exchange", Success = false };
                    }

                    // The exchange goes through BLEManager; on failure its error message is
                    // returned to the caller.
                    var secureKeyExchangeResult = BLEManager.SecureKeyExchange(device.DeviceID);

                    if (!secureKeyExchangeResult.Succeeded)
                    {
                        return new GateKeeper.Common.UpdateResponse() { Message = secureKeyExchangeResult.ErrorMessage, Success = false };
                    }

                    // The key is sent to the hub before the local update, so a hub failure leaves
                    // the local record without the new key.
                    device.SecureKey = secureKeyExchangeResult.Data;

                    if (!AsyncHelper.RunSync(() => Server.PutDevice(userId, device, true)))
                    {
                        return new GateKeeper.Common.UpdateResponse() { Message = "Failed to update device on HUB", Success = false };
                    }

                    AsyncHelper.RunSync(() => DBAccessSecure.UpdateDeviceAsync(device));

                    LogHelper.Info("Secure key exchange succeeded for DeviceID::" + CommonUtilities.MaskSecret(device.ID));

                    return new GateKeeper.Common.UpdateResponse()
                    {
                        Success = true
                    };
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error("Error during secure key exchange via CP::" + ex.Message);
            }
            return new GateKeeper.Common.UpdateResponse() { Message = "Error during secure key exchange", Success = false };
        }

        /// <summary>
        /// Updates kiosk username and password. Used to update USER1 and USER2 prior to
        /// adding the system to the network
        /// </summary>
        /// <param name="username">username</param>
        /// <param name="password">password</param>
        /// <returns>UpdateResponse</returns>
        internal GateKeeper.Common.UpdateResponse UpdateCredential(Guid credID, string username, string password)
        {
            // Picks the domain: this machine's name by default, the configured computer domain for
            // the registry computer ID, or the stored credential's domain when that credential
            // exists.
            string domain = Environment.MachineName;

            if (credID == RegistryAccess.ReadComputerID())
            {
                domain = CurrentSettings.ComputerDomain;
            }
            else
            {
                GateKeeper.DBSecure.Models.GKCredential cred = AsyncHelper.RunSync(() => DBAccessSecure.GetCredentialAsync(x => x.ID == credID));
                if (cred != null)
                {
                    domain = cred.Domain;
                }
            }
            // Delegates to the overload that saves to the hub and the database.
            return UpdateCredential(credID, new NetworkCredential(username, password, domain));
        }

        /// <summary>
        /// Updates kiosk credentials. Used to update USER1 and USER2 prior to
        /// adding the system to the network
        /// </summary>
        /// <param name="credID">credential id</param>
        /// <param name="credential">network credential</param>
        /// <returns>UpdateResponse</returns>
        internal GateKeeper.Common.UpdateResponse UpdateCredential(Guid credID, NetworkCredential credential)
        {
            // The registry computer ID marks the shared computer credential kept in settings
            // rather than in the credential table. It is posted to the hub first and saved to
            // settings only on success, with the password encrypted.
            if (credID == RegistryAccess.ReadComputerID())
            {
                if (AsyncHelper.RunSync(() => Server.PostComputerCredential(credential.UserName, credential.Domain, credential.Password)))
                {
                    CurrentSettings.ComputerUsername = credential.UserName;
                    CurrentSettings.ComputerDomain = credential.Domain;
                    CurrentSettings.ComputerPassword = CryptoService.Encrypt(credential.Password);

                    AsyncHelper.RunSync(() => DBAccessSecure.UpdateAsync<GateKeeper.DBSecure.Models.GKSettings>(CurrentSettings));

                    LogHelper.Info("Kiosk Credential updated for " + credential.Domain + "\\" + credential.UserName);

                    return new GateKeeper.Common.UpdateResponse()
                    {
                        Success = true
                    };
                }
                else
                {
                    LogHelper.Error("Error updating computer specific credential, could not reach server");

                    return new GateKeeper.Common.UpdateResponse()
                    {
                        Success = false,
                        Message = ResourceManager.GetString(MessageCodes.CantUpdateCredentials.ToString(), CurrentCultureInfo)
                    };
                }
            }
            try
            {
                // Any other ID is looked up in the credential table; an ID with no row falls
                // through to a failure with no message.
                var cred = AsyncHelper.RunSync(() =>
                {
                    return DBAccessSecure.GetCredentialsAsync(x => x.ID == credID);
                }).FirstOrDefault();

                if (cred != null)
                {
                    cred.Username = credential.UserName;
                    cred.Password = CryptoService.Encrypt(credential.Password);
                    // Credentials whose decrypted secret is "azuread" keep their stored domain;
                    // others take the domain supplied.
                    cred.Domain = cred.Secret != null && CryptoService.Decrypt(cred.Secret).ToLower() == "azuread" ? cred.Domain : credential.Domain;

                    // Hub first, then local: if the hub rejects the update, the local row is not
                    // written and ServerUnavailable is returned.
                    if (!AsyncHelper.RunSync(() =>
                    {
                        return Server.PutCredential(cred.UserID, cred, true);
                    }))
                    {
                        LogHelper.Error("Failed to update credential, no server connection");

                        return new GateKeeper.Common.UpdateResponse()
                        {
                            Success = false,
                            Message = ResourceManager.GetString(MessageCodes.ServerUnavailable.ToString(), CurrentCultureInfo)
                        };
                    }

                    AsyncHelper.RunSync(() =>
                    {
                        return DBAccessSecure.UpdateCredentialAsync(cred);
                    });

                    LogHelper.Info("Credential updated: " + cred.Domain + "\\" + cred.Username);

                    return new GateKeeper.Common.UpdateResponse()
                    {
                        Success = true
                    };
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged and end in the plain failure below.
                LogHelper.Error(ex, "Error updating password");
            }

            return new GateKeeper.Common.UpdateResponse()
            {
                Success = false
            };
        }

        /// <summary>
        /// Checks an OTP code for a user without building credentials or changing the failed-login
        /// count; exceptions become a failed response.
        /// </summary>
        private GateKeeper.Common.UpdateResponse ValidateOtpCode(Guid userID, string code)
        {
            try
            {
                if (UserCredentialsManager.ValidateOTP(userID, code))
                {
                    return new GateKeeper.Common.UpdateResponse()
                    {
                        Success = true
                    };
                }

                return new GateKeeper.Common.UpdateResponse()
                {
                    Success = false,
                    Message = "Invalid OTP code"
                };
            }
            catch (Exception ex)
            {
                LogHelper.Error("Error validating OTP code::" + ex.Message);
                return new GateKeeper.Common.UpdateResponse()
                {
                    Success = false,
                    Message = "Error validating OTP code"
                };
            }
        }

        /// <summary>
        /// Asks the hub for the user owning a device ID and, when found, replaces the local user by
        /// deleting any copy with that ID and adding the hub's. Returns true only when the user was
        /// found and stored; hub or database errors are logged and return false.
        /// </summary>
        private async Task<bool> CPUserByDeviceIdOnHubAsync(string deviceId)
        {
            try
            {
                GateKeeper.DBSecure.Models.GKUser user = await Server.CPUserByDeviceIdOnHub(deviceId);

                if (user == null)
                {
                    LogHelper.Info("No user found for DeviceID::" + CommonUtilities.MaskSecret(deviceId));
                    return false;
                }

                try
                {
                    // Delete then add, so no older local copy with the same ID remains; if the add
                    // throws after the delete, the method returns false.
                    await DBAccessSecure.DeleteUsersAsync(new List<Guid>() { user.ID });

                    await DBAccessSecure.AddUserAsync(user);
                }
                catch (Exception ex)
                {
                    LogHelper.Error("Database Update Failed::" + ex.Message + "::" + ex.InnerException?.Message);
                    return false;
                }

                LogHelper.Info("Success::User " + CommonUtilities.MaskSecret(user.ID) + " updated.");

                return true;
            }
            catch (Exception ex)
            {
                LogHelper.Error("Error::" + ex.Message + "::" + ex.InnerException?.Message);
            }

            return false;
        }

        /// <summary>
        /// Same fetch-and-replace steps as the device lookup, keyed by email; the result only tells
        /// FindUserByEmail whether to search locally again.
        /// </summary>
        private async Task<bool> CPUserByEmailOnHubAsync(string email)
        {
            try
            {
                GateKeeper.DBSecure.Models.GKUser user = await Server.CPUserByEmailOnHub(email);

                if (user == null)
                {
                    LogHelper.Warn("No user found for Email::" + email);
                    return false;
                }

                try
                {
                    await DBAccessSecure.DeleteUsersAsync(new List<Guid>() { user.ID });

                    await DBAccessSecure.AddUserAsync(user);
                }
                catch (Exception ex)
                {
                    LogHelper.Error("Database Update Failed::" + ex.Message + "::" + ex.InnerException?.Message);
                    return false;
                }

                LogHelper.Info("User " + user.Name + " updated.");
                return true;
            }
            catch (Exception ex)
            {
                LogHelper.Error(ex.Message + "::" + ex.InnerException?.Message);
            }
            return false;
        }


        /// <summary>
        /// Same fetch-and-replace steps, keyed by recovery code; the plain code goes to the hub and
        /// is logged masked.
        /// </summary>
        private async Task<bool> CPUserByRecoveryCodeOnHubAsync(string recoveryCode)
        {
            try
            {
                GateKeeper.DBSecure.Models.GKUser user = await Server.CPUserByRecoveryCodeOnHub(recoveryCode);

                if (user == null)
                {
                    LogHelper.Warn("No user found for RecoveryCode::" + CommonUtilities.MaskSecret(recoveryCode));
                    return false;
                }

                try
                {
                    await DBAccessSecure.DeleteUsersAsync(new List<Guid>() { user.ID });

                    await DBAccessSecure.AddUserAsync(user);
                }
                catch (Exception ex)
                {
                    LogHelper.Error("Database Update Failed::" + ex.Message + "::" + ex.InnerException?.Message);
                    return false;
                }

                LogHelper.Info("Success::User " + user.Name + " updated.");

                return true;
            }
            catch (Exception ex)
            {
                LogHelper.Error(ex.Message + "::" + ex.InnerException?.Message);
            }

            return false;
        }

        /// <summary>
        /// Syncs owners of scanned Bluetooth devices that are unknown locally: takes device IDs
        /// from BLEManager.KeyAllDecisions, drops those already in the database, asks the hub for
        /// their users and replaces those users locally. Returns false when nothing is scanned,
        /// nothing is unknown, the hub returns no users, or any step throws.
        /// </summary>
        private async Task<bool> CPUsersByDeviceIdsOnHubAsync()
        {
            try
            {
                List<string> scannedDevices = BLEManager.KeyAllDecisions.Select(x => x.Key).ToList();

                if (!scannedDevices.Any()) { return false; }

                //get existing devices
                IEnumerable<DBSecure.Models.GKDevice> existingDevices = await DBAccessSecure.GetDevicesAsync(x => scannedDevices.Contains(x.DeviceID));

                //find unknown deviceIDs and build a unique list of users we should check on hub
                HashSet<string> existingDeviceIds = existingDevices.Select(d => d.DeviceID).ToHashSet();

                LogHelper.Debug($"ExistingDeviceIds::{existingDeviceIds.Count}::[{string.Join(",", existingDeviceIds.Select(x => CommonUtilities.MaskSecret(x)))}]");

                // Example: scanned devices A, B and C with only A in the database give
                // devicesToCheck B and C.
                List<string> devicesToCheck = scannedDevices
                    .Where(id => !existingDeviceIds.Contains(id))
                    .ToList();

                if (!devicesToCheck.Any()) { return false; }

                //grab users from hub
                List<DBSecure.Models.GKUser> users = await Server.CPUsersByDeviceIdsOnHub(devicesToCheck) ?? new List<DBSecure.Models.GKUser>();

                if (!users.Any()) { return false; }

                //update database
                List<Guid> userIds = users.Select(x => x.ID).ToList();

                try
                {
                    // All returned users are deleted and added again as one batch.
                    await DBAccessSecure.DeleteUsersAsync(userIds);

                    await DBAccessSecure.AddUsersAsync(users);
                }
                catch (Exception ex)
                {
                    LogHelper.Error("Database Update Failed::" + ex.Message + "::" + ex.InnerException?.Message);
                    return false;
                }

                LogHelper.Info($"ScannedDevices::{scannedDevices.Count}::DevicesToCheck::{devicesToCheck.Count}::Users::{users.Count}");

                return true;
            }
            catch (Exception ex)
            {
                LogHelper.Error("Error::" + ex.Message + "::" + ex.InnerException?.Message);
            }

            return false;
        }

        /// <summary>
        /// Thin wrapper over LsaLogonUtilities that the request handler below awaits.
        /// </summary>
        private async Task<GateKeeper.Common.LsaValidatorResponse> LsaValidatePasswordAsync(string username, string domain, string password)
        {
            return await GateKeeper.Core.LsaLogon.LsaLogonUtilities.LsaValidatePasswordAsync(username, domain, password);
        }

        /// <summary>
        /// Thin synchronous wrapper over LsaLogonUtilities for password changes.
        /// </summary>
        private GateKeeper.Common.LsaValidatorResponse LsaChangePassword(string username, string domain, string password, string newPassword)
        {
            return GateKeeper.Core.LsaLogon.LsaLogonUtilities.LsaChangePassword(username, domain, password, newPassword);
        }

        /// <summary>
        /// Disconnects the current user and returns success once DisconnectUser returns.
        /// </summary>
        internal Result ReqHandler_DisconnectUser()
        {
            UserManager.DisconnectUser();
            return GateKeeper.Common.Result.Success();
        }

        /// <summary>
        /// Queues the connect request with UserManager and returns its Result unchanged.
        /// </summary>
        internal Result ReqHandler_ConnectUser(GateKeeper.Common.ConnectCredentialDto dto)
        {
            return UserManager.EnqueueConnectUserFromCP(dto);
        }

        /// <summary>
        /// UpdateResponse failures map to a BadRequest Result carrying the response message;
        /// success carries the converted response.
        /// </summary>
        internal Result<CPUpdateResponse> ReqHandler_ValidateAdminAccess(string password)
        {
            var validateAdminResponse = ValidateAdminAccess(password);
            if (validateAdminResponse.Success) return Result<CPUpdateResponse>.Success(validateAdminResponse.ToCP());
            return Result<CPUpdateResponse>.Fail(validateAdminResponse.Message, HttpStatusCode.BadRequest, 0);
        }

        internal Result<CPUpdateResponse> ReqHandler_ValidateRecoveryCode(string recoveryCode)
        {
            var response = ValidateRecoveryCode(recoveryCode);
            if (response.Success) return Result<CPUpdateResponse>.Success(response.ToCP());
            return Result<CPUpdateResponse>.Fail(response.Message, HttpStatusCode.BadRequest, 0);
        }

        internal Result<CPUpdateResponse> ReqHandler_UpdatePIN(Guid deviceID, string oldPIN, string newPIN)
        {
            var response = UpdatePIN(deviceID, oldPIN, newPIN);
            if (response.Success) return Result<CPUpdateResponse>.Success(response.ToCP());
            return Result<CPUpdateResponse>.Fail(response.Message, HttpStatusCode.BadRequest, 0);
        }

        internal Result<CPUpdateResponse> ReqHandler_UpdateCredential(Guid credID, NetworkCredential credential)
        {
            var response = UpdateCredential(credID, credential);
            if (response.Success) return Result<CPUpdateResponse>.Success(response.ToCP());
            return Result<CPUpdateResponse>.Fail(response.Message, HttpStatusCode.BadRequest, 0);
        }

        internal Result<CPUpdateResponse> ReqHandler_UpdateSecureKey(Guid userId, Guid deviceId)
        {
            var response = UpdateSecureKey(userId, deviceId);
            if (response.Success) return Result<CPUpdateResponse>.Success(response.ToCP());
            return Result<CPUpdateResponse>.Fail(response.Message, HttpStatusCode.BadRequest, 0);
        }

        /// <summary>
        /// A null response maps to a failed Result with status OK; any non-null response, including
        /// error codes such as InvalidPIN, becomes a success Result so the provider reads the code
        /// and message from it.
        /// </summary>
        internal Result<CPFindCredentialsResponse> ReqHandler_FindCredentialsBluetooth(string pin, bool background, bool credUI)
        {
            GateKeeper.Common.FindCredentialsResponse response = FindCredentials(pin, background, credUI);
            if (response != null) return Result<CPFindCredentialsResponse>.Successs(response.ToCP(), HttpStatusCode.OK, "", 0);
            return Result<CPFindCredentialsResponse>.Fail("No valid credentials found", HttpStatusCode.OK, 0);
        }

        internal Result<CPFindCredentialsResponse> ReqHandler_FindCredentialsBluetoothTouchLogin(bool credUI, string touchedDeviceId)
        {
            GateKeeper.Common.FindCredentialsResponse response = FindCredentialsTouchLogin(credUI, touchedDeviceId);
            if (response != null) return Result<CPFindCredentialsResponse>.Successs(response.ToCP(), HttpStatusCode.OK, "", 0);
            return Result<CPFindCredentialsResponse>.Fail("No valid credentials found", HttpStatusCode.OK, 0);
        }

        internal Result<CPFindUserByEmailResponse> ReqHandler_FindUserByEmail(string email)
        {
            GateKeeper.Common.FindUserByEmailResponse response = FindUserByEmail(email);
            if (response != null) return Result<CPFindUserByEmailResponse>.Successs(response.ToCP(), HttpStatusCode.OK, "", 0);
            return Result<CPFindUserByEmailResponse>.Fail("No user found with that email", HttpStatusCode.OK, 0);
        }

        internal Result<CPFindCredentialsResponse> ReqHandler_FindSmartCard(GateKeeper.Common.NFCDevice nfcDevice, bool credUI)
        {
            // Passes the scanned card on unchanged; FindSmartCard decides between a PIN prompt,
            // credentials, an error or null.
            GateKeeper.Common.NFCDevice navigatedNfc = nfcDevice;
            GateKeeper.Common.FindCredentialsResponse response = FindSmartCard(credUI: credUI, nfcDevice: navigatedNfc);
            if (response != null) return Result<CPFindCredentialsResponse>.Successs(response.ToCP(), HttpStatusCode.OK, "", 0);
            return Result<CPFindCredentialsResponse>.Fail("Smart card not found", HttpStatusCode.OK, 0);
        }

        internal Result<CPFindCredentialsResponse> ReqHandler_FindCredentialsQuickReturnLogin(bool credUI, string quickUnlockDeviceId)
        {
            GateKeeper.Common.FindCredentialsResponse response = FindCredentialsQuickReturnLogin(credUI, quickUnlockDeviceId);
            if (response != null) return Result<CPFindCredentialsResponse>.Successs(response.ToCP(), HttpStatusCode.OK, "", 0);
            return Result<CPFindCredentialsResponse>.Fail("No valid credentials found", HttpStatusCode.OK, 0);
        }

        internal Result<CPFindCredentialsResponse> ReqHandler_FindCredentialsByOTPCode(bool credUI, Guid userId, string code)
        {
            GateKeeper.Common.FindCredentialsResponse response = FindCredentialsByOTPCode(credUI, userId, code);
            if (response != null) return Result<CPFindCredentialsResponse>.Successs(response.ToCP(), HttpStatusCode.OK, "", 0);
            return Result<CPFindCredentialsResponse>.Fail("No valid credentials found", HttpStatusCode.OK, 0);
        }

        /// <summary>
        /// isCPCall defaults to true, so the disabled-login check applies unless a caller passes
        /// false.
        /// </summary>
        internal Result<CPFindCredentialsResponse> ReqHandler_FindCredentialsSmartCard(string pin, bool credUI, bool isCPCall = true)
        {
            GateKeeper.Common.FindCredentialsResponse response = FindCredentialsSmartCard(pin, credUI, isCPCall);
            if (response != null) return Result<CPFindCredentialsResponse>.Successs(response.ToCP(), HttpStatusCode.OK, "", 0);
            return Result<CPFindCredentialsResponse>.Fail("No valid credentials found", HttpStatusCode.OK, 0);
        }

        /// <summary>
        /// Null from LSA validation becomes a failed Result with status OK.
        /// </summary>
        internal async Task<Result<CPLsaValidatorResponse>> ReqHandler_LsaValidatePassword(string username, string domain, string password)
        {
            GateKeeper.Common.LsaValidatorResponse response = await LsaValidatePasswordAsync(username, domain, password);
            if (response != null) return Result<CPLsaValidatorResponse>.Success(response.ToCP());
            return Result<CPLsaValidatorResponse>.Fail("LSA Password validation failed", HttpStatusCode.OK, 0);
        }

        internal Result<CPLsaValidatorResponse> ReqHandler_LsaChangePassword(string username, string domain, string password, string newPassword)
        {
            GateKeeper.Common.LsaValidatorResponse response = LsaChangePassword(username, domain, password, newPassword);
            if (response != null) return Result<CPLsaValidatorResponse>.Success(response.ToCP());
            return Result<CPLsaValidatorResponse>.Fail("LSA Change password failed", HttpStatusCode.OK, 0);
        }

        internal Result<CPUpdateResponse> ReqHandler_ValidateOtpCode(Guid userID, string code)
        {
            GateKeeper.Common.UpdateResponse response = ValidateOtpCode(userID, code);
            if (response.Success) return Result<CPUpdateResponse>.Success(response.ToCP());
            return Result<CPUpdateResponse>.Fail(response.Message, HttpStatusCode.BadRequest, 0);
        }

        /// <summary>
        /// Forwards the ownership check and keeps its status and error code on failure.
        /// </summary>
        internal async Task<Result<CPTokenOwnershipResponse>> ReqHandler_ValidateTokenOwnership(Guid userID, string deviceId)
        {
            var response = await UserDevicesManager.ReqHandler_ValidateTokenOwnership(userID, deviceId);
            if (response.Succeeded) return Result<CPTokenOwnershipResponse>.Success(response.Data.ToCP());
            return Result<CPTokenOwnershipResponse>.Fail(response.ErrorMessage, response.StatusCode, response.ErrorCode);
        }

        /// <summary>
        /// Reset goes through UserDevicesManager; success returns a bare CPUpdateResponse with
        /// Success true.
        /// </summary>
        internal async Task<Result<CPUpdateResponse>> ReqHandler_ResetPin(Guid userID, Guid deviceId, string newPin)
        {
            Result response = await UserDevicesManager.ReqHandler_ResetPinViaCP(userID, deviceId, newPin);
            if (response.Succeeded) return Result<CPUpdateResponse>.Success(new CPUpdateResponse() { Success = true });
            return Result<CPUpdateResponse>.Fail(response.ErrorMessage, response.StatusCode, response.ErrorCode);
        }

        /// <summary>
        /// Validates in order: parseable GUID, not empty, user exists, email set, hub info
        /// available; each failure is BadRequest. The QR code is generated from the user's email
        /// and the hub's host and port joined by a colon.
        /// </summary>
        internal async Task<Result<PhoneAppQrCodeResponse>> ReqHandler_GetPhoneAppQrCode(string userID)
        {
            Guid uId;

            if (!Guid.TryParse(userID, out uId)) { return Result<PhoneAppQrCodeResponse>.Fail("Invalid User ID format", HttpStatusCode.BadRequest, 0); }

            if (uId == Guid.Empty) { return Result<PhoneAppQrCodeResponse>.Fail("Invalid User ID", HttpStatusCode.BadRequest, 0); }

            var user = await DBAccessSecure.GetUserAsync(x => x.ID == uId);

            if (user == null) { return Result<PhoneAppQrCodeResponse>.Fail("User not found", HttpStatusCode.BadRequest, 0); }

            if (string.IsNullOrEmpty(user.Email)) { return Result<PhoneAppQrCodeResponse>.Fail("User email not set", HttpStatusCode.BadRequest, 0); }

            if (Server == null || Server.HubInfo == null) { return Result<PhoneAppQrCodeResponse>.Fail("GateKeeper Hub information not available", HttpStatusCode.BadRequest, 0); }

            string hubDetails = $"{Server.HubInfo.Host}:{Server.HubInfo.Port}";

            string qrCode = Helpers.GenerateQRCodePhoneApp(user.Email, hubDetails);

            return Result<PhoneAppQrCodeResponse>.Success(new PhoneAppQrCodeResponse { UserID = user.ID, QrCode = qrCode });
        }

        /// <summary>
        /// Checks the user ID, that the user exists with an email and that hub info is present,
        /// then asks the hub to send an OTP by dto.Method; a null reply is a failure, otherwise an
        /// empty success response is returned.
        /// </summary>
        internal async Task<Result<OtpViaHubResponse>> ReqHandler_RequestOtpViaHub(CPRequestOtpViaHubDto dto)
        {
            if (dto.UserID == Guid.Empty) { return Result<OtpViaHubResponse>.Fail("Invalid User ID", HttpStatusCode.BadRequest, 0); }

            var user = await DBAccessSecure.GetUserAsync(x => x.ID == dto.UserID);

            if (user == null) { return Result<OtpViaHubResponse>.Fail("User not found", HttpStatusCode.BadRequest, 0); }

            if (string.IsNullOrEmpty(user.Email)) { return Result<OtpViaHubResponse>.Fail("User email not set", HttpStatusCode.BadRequest, 0); }

            if (Server == null || Server.HubInfo == null) { return Result<OtpViaHubResponse>.Fail("GateKeeper Hub information not available", HttpStatusCode.BadRequest, 0); }

            GateKeeper.Common.OtpViaHubResponse result = await Server.CPPostRequestOtpViaHub(dto.UserID.ToString(), dto.Method);

            if (result == null) return Result<OtpViaHubResponse>.Fail("Failed to send OTP", HttpStatusCode.BadRequest, 0);

            return Result<OtpViaHubResponse>.Success(new OtpViaHubResponse());
        }


        /// <summary>
        /// Logs the masked ID and the caller name given in source, then stores the card under the
        /// lock; passing null logs "null" and clears the stored card.
        /// </summary>
        private void SetCurrentSmartCard(GateKeeper.Common.NFCDevice nfcDevice, string source)
        {
            string deviceID = nfcDevice != null ? CommonUtilities.MaskSecret(nfcDevice.DeviceID) : "null";

            LogHelper.Info($"Setting current SmartCard from source: {source}, DeviceID: {deviceID}");

            lock (_smartCardLock)
            {
                _currentSmartCardDevice = nfcDevice;
            }
        }

        /// <summary>
        /// Returns the stored card reference under the lock; the object itself is not copied.
        /// </summary>
        private GateKeeper.Common.NFCDevice GetCurrentSmartCard()
        {
            lock (_smartCardLock)
            {
                return _currentSmartCardDevice;
            }
        }

        /// <summary>
        /// A card is valid when it is non-null, has a device ID and was scanned within
        /// EXPIRY_SECONDS: scanned 45 seconds ago passes, 61 seconds ago fails. An invalid card
        /// also clears the stored one.
        /// </summary>
        private bool IsCurrentSmartCardValid(GateKeeper.Common.NFCDevice nfcDeviceToValidate)
        {
            if (nfcDeviceToValidate == null || string.IsNullOrEmpty(nfcDeviceToValidate.DeviceID) || (DateTime.Now - nfcDeviceToValidate.LastScanned).TotalSeconds > EXPIRY_SECONDS)
            {
                ClearCurrentSmartCard();
                return false;
            }

            return true;
        }

        private void ClearCurrentSmartCard()
        {
            lock (_smartCardLock)
            {
                _currentSmartCardDevice = null;
            }
        }

        /// <summary>
        /// Device types that FindCredentialsPinLogin matches PIN hashes against.
        /// </summary>
        private static readonly List<DeviceType> BLEDeviceTypes = new List<DeviceType>() { DeviceType.BluetoothMIFARE, DeviceType.BluetoothToken, DeviceType.BluetoothBeacon, DeviceType.MobilePhone, DeviceType.SmartToken };

        /// <summary>
        /// Only SmartCard devices are matched by smart card PIN login.
        /// </summary>
        private static readonly List<DeviceType> SmartCardDeviceTypes = new List<DeviceType>() { DeviceType.SmartCard };

        /// <summary>
        /// Flags for weak signals seen while polling. Good is zero, so HasFlag(Good) is always true
        /// and only the other two bits carry meaning; both weak flags together give 0b_0001_0001.
        /// </summary>
        [Flags]
        private enum UnlockProbability
        {
            Good = 0b_0000_0000,
            BelowLockLevel = 0b_0000_0001,
            BelowUnlockLevel = 0b_0001_0000
        }

    }
}
