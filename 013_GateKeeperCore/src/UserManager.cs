/*
 * Connects, disconnects and describes the one signed-in user of the app, and serves the local API
 * requests about that user. The sign-in handlers (PIN, OTP, smart card, explicit credential,
 * credential-provider login and user switch) all end in ConnectCredential. ConnectCredential picks
 * the OTP or device branch, replaces or refreshes the current user through ConnectNewUser, and
 * then runs background follow-up: events, notifications, stats and an AD password expiry check.
 * All collaborators and shared state are reached through the IAppContext given to the constructor,
 * and the current user is copied into a local before each use. Daily usage stats are added up
 * here, posted once a day has passed when the registry allows it, and then saved to the database.
 */
namespace GateKeeper.Core
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Resources;
    using System.Globalization;
    using System.Reflection;
    using System.Threading.Tasks;
    using System.Net;
    using System.Text;
    using Serilog;
    using Newtonsoft.Json;

    using Common;
    using DBSecure;
    using DBSecure.Models;
    using HubAccess;
    using NPServer;
    using Native.Windows;
    using Registry;
    using Cryptography;
    using API;
    using GKSettings = DBSecure.Models.GKSettings;
    using DecisionType = Common.DecisionType;
    using FindCredentialsInfo = Common.FindCredentialsInfo;
    using Util;

    public class UserManager
    {
        /// <summary>
        /// Source of every collaborator and every piece of shared state. The properties below read
        /// through it on each access, so they always see what the context holds at that moment
        /// rather than a value captured at construction.
        /// </summary>
        private IAppContext _appContext;

        public UserManager(IAppContext appContext)
        {
            _appContext = appContext;
        }

        /// <summary>
        /// Each property forwards to the context on every read. CurrentUser in particular can
        /// change between two reads, so methods copy it into a local once; later checks and uses
        /// then refer to the same object.
        /// </summary>
        private DBAccessSecure DBAccessSecure => _appContext.DBAccessSecure;
        private GKSettings CurrentSettings => _appContext.CurrentSettings;
        private ConnectedUser? CurrentUser => _appContext.CurrentUser;
        private NotificationsManager NotificationsManager => _appContext.NotificationsManager;
        private ServerSync? Server => _appContext.Server;
        private ResourceManager? ResourceManager => _appContext.ResourceManager;
        private CultureInfo? CurrentCultureInfo => _appContext.CurrentCultureInfo;
        private BLEManager? BLEManager => _appContext.BLEManager;
        private InactivityLockManager? InactivityLockManager => _appContext.InactivityLockManager;
        private DepositEventManager DepositEventManager => _appContext.DepositEventManager;
        private ExternalApiManager ExternalApiManager => _appContext.ExternalApiManager;
        private SettingsManager SettingsManager => _appContext.SettingsManager;
        private NFCManager? NFCManager => _appContext.NFCManager;
        private GKStats CurrentStats => _appContext.CurrentStats;
        private CredentialProviderManager CredentialProviderManager => _appContext.CredentialProviderManager;
        private UserCredentialsManager UserCredentialsManager => _appContext.UserCredentialsManager;
        private EventPublisher EventPublisher => _appContext.EventPublisher;

        /// <summary>
        /// Endpoint that UploadStatsToServer posts the daily statistics JSON to.
        /// </summary>
        private readonly static string STATS_URI = "https://telemetry.example/api/v1/software/statistics";

        /// <summary>
        /// Common entry point for every sign-in. isOtp selects ConnectCredentialWithOtp, which
        /// ignores deviceID, or ConnectCredentialWithDevice. The result is true only when that
        /// branch found its records; any exception is logged and yields false. isLogin is passed on
        /// so that PostConnectNewUserForLogin knows whether to report the unlock and check AD
        /// password expiry.
        /// </summary>
        private bool ConnectCredential(Guid credID, Guid deviceID, Guid userID, bool isLogin, bool isOtp)
        {
            var result = false;
            try
            {
                // Connect user in this software
                result = isOtp
                    ? ConnectCredentialWithOtp(credID, userID)
                    : ConnectCredentialWithDevice(credID, deviceID, userID);

                // Follow-up work runs only after a successful connect and is handed to
                // SafeTask.Run, so its outcome never changes the value returned here.
                if (result)
                {
                    // Deposit connect user event here
                    SafeTask.Run(() =>
                    {
                        // Inactivity lock state left from before the connect is cleared before the
                        // connect event is deposited.
                        InactivityLockManager?.ClearAll();
                        DepositEventManager.DepositEvent(EventType.UserConnected);
                        // The message text is looked up by the MessageCodes name in the current
                        // culture, and the connected user's name is appended. A placeholder is
                        // used when CurrentUser is null by the time this runs.
                        NotificationsManager.DepositInfoMessage(ResourceManager!.GetString(MessageCodes.UserConnectedSuccessfully.ToString(), CurrentCultureInfo!) + " " + (CurrentUser?.UserName ?? "<unknown>"));
                        // Runs last, after ConnectNewUser has installed the new user, because it
                        // reads CurrentUser to build the unlock report.
                        PostConnectNewUserForLogin(credID, isLogin);
                    }, "UserManager::ConnectCredential");
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error("ConnectCredential: Exception during connect::" + ex.Message);
            }
            return result;
        }

        /// <summary>
        /// OTP sign-in has no device. Only the user is looked up, any current user is disconnected,
        /// and the new user is connected with a null device. BLE visibility and tracking state are
        /// cleared afterwards, so no proximity token stays tracked for this session.
        /// </summary>
        private bool ConnectCredentialWithOtp(Guid credID, Guid userID)
        {
            GKUser? user = null;
            user = AsyncHelper.RunSync(() => DBAccessSecure.GetUserAsync(x => x.ID == userID, false));

            // A failed lookup returns before DisconnectUser runs, so the existing session is left
            // as it was.
            if (user == null)
            {
                LogHelper.Warn("Invalid user ID in ConnectCredential: " + userID);
                return false;
            }

            // Disconnect comes before connect so the previous user's hub session, BLE and NFC
            // state and current-user record are reset before the new record is installed.
            DisconnectUser();
            ConnectNewUser(user, null, credID, true);
            BLEManager!.ClearDeviceVisibilityTimer();
            BLEManager!.ClearTrackedDevice();

            return true;
        }

        /// <summary>
        /// Device sign-in loads the user and the device together and rejects the attempt if either
        /// is missing. It then either refreshes the current session or replaces it, and finally
        /// hands the device to the BLE or NFC manager for post-connect setup.
        /// </summary>
        private bool ConnectCredentialWithDevice(Guid credID, Guid deviceID, Guid userID)
        {
            (GKUser? user, GKDevice? device) = AsyncHelper.RunSync(async () =>
            {
                // Both queries are started before any await so they run concurrently. WhenAll
                // waits for both, and the awaits below only unwrap tasks that have already
                // finished.
                Task<GKUser?> userTask = DBAccessSecure.GetUserAsync(x => x.ID == userID, false);
                Task<GKDevice?> deviceTask = DBAccessSecure.GetDeviceAsync(x => x.ID == deviceID, false);

                await Task.WhenAll(userTask, deviceTask);

                GKUser? user = await userTask;
                GKDevice? device = await deviceTask;

                return (user, device);
            });

            // Either lookup failing returns false without touching the current session, because
            // DisconnectUser has not run yet.
            if (user == null)
            {
                LogHelper.Warn("Invalid user ID in ConnectCredential: " + userID);
                return false;
            }

            if (device == null)
            {
                LogHelper.Warn("Invalid deviceID in ConnectCredential: " + deviceID);
                return false;
            }

            var currentUser = CurrentUser;
            // When the same user reconnects on the same device, there is no disconnect, and
            // reuseToken keeps the existing API token so clients holding it keep working. Any
            // other combination of user and device disconnects first and issues a new token.
            if (currentUser != null && currentUser.DeviceID == deviceID && currentUser.UserID == userID)
            {
                ConnectNewUser(user, device, credID, false, true);
            }
            else
            {
                DisconnectUser();
                ConnectNewUser(user, device, credID, false);
            }

            // The GateKeeper tokens (BLE_DEVICE_TYPES) and the Bluetooth token of PIN logins are set up too: BLEManager tracks them for the proximity lock.
            if (device.Type == DeviceType.Watch || device.Type == DeviceType.Band || device.Type == DeviceType.Pendrop || device.Type == DeviceType.TOTP || BLEManager!.BLE_DEVICE_TYPES.Contains(device.Type) || device.Type == DeviceType.BluetoothToken)
            {
                BLEManager!.PostConnectNewUserDeviceSetup(device);
            }

            // This check is independent of the BLE check above, so a type matching both gets both
            // setups. A device type matching neither gets no post-connect setup at all.
            if (device.Type == DeviceType.NFC)
            {
                NFCManager!.PostConnectNewUserDeviceSetup(device);
            }

            return true;
        }

        /// <summary>
        /// Final user connection procedure.
        /// </summary>
        private void ConnectNewUser(GKUser user, GKDevice? device, Guid credID, bool isOtp, bool reuseToken = false)
        {
            // One timestamp feeds both ConnectTime and LastSeenTime, so the two start out equal.
            var now = DateTime.Now;
            var existing = CurrentUser;   // snapshot current connected user  
            // A token is reused only when reuse was requested and a user is connected. For
            // example, reuseToken true with no current user still gets a fresh Guid.
            var newToken = (reuseToken && existing != null)
                        ? existing.Token
                        : Guid.NewGuid();

            // Serial -1 and Decision Match are provisional; the background task below overwrites
            // Serial. A connect with no device (OTP) gets Guid.Empty, the "Alt" markers and
            // firmware 0 in place of device fields. DeviceType prefers OTP, then the device type,
            // then Unknown. Secured is true only when the device has a SecureKey.
            var newUser = new ConnectedUser
            {
                UserID = user.ID,
                Serial = -1, // Set to -1 till serial gets validated
                DeviceID = device?.ID ?? Guid.Empty,
                CredentialID = credID,
                DeviceType = isOtp == true ? DeviceType.OTP : device?.Type ?? DeviceType.Unknown,
                SerialNumber = device?.SerialNumber ?? "Alt",
                DeviceIdentifier = device?.DeviceID ?? "Alt",
                ConnectTime = now,
                Secured = device?.SecureKey != null,
                FirmwareVersion = device?.FirmwareVersion ?? 0,
                Email = user.Email,
                EmployeeId = user.EmployeeId,
                Battery = 100,                   // Keeping it for now
                Decision = DecisionType.Match,  // Set to Match so that it get the first decision after connected.
                UnlockProbability = 1,          // Default it to match. May be better to have ProEMatchInconclusive
                UserName = user.Name,
                LastSeenTime = now,
                DeviceCount = user.Devices.Count,
                Token = newToken,
                OTPVerified = user.OTPVerified,
                IsOTP = isOtp
            };

            // The record is installed and the connected event is raised synchronously. Hub
            // registration and credential loading happen afterwards in the background, so readers
            // can briefly see this user without HubUserToken, HubIdpSessionId or Credentials, and
            // with Serial still -1.
            Manager.Instance.IntializeCurrentUser(newUser);
            EventPublisher.UserConnectedAsync(Result<ConnectedUser>.Success(newUser));

            // Run in Background Task
            SafeTask.Run(async () =>
            {
                try
                {
                    // A hub failure is only logged. Credentials are still loaded below, so the
                    // session works without hub tokens, and HubIdpSessionId stays null.
                    var hubSessionInfo = await Server!.PutConnectedUserInfo(newUser);
                    Manager.Instance.UpdateCurrentUser(u =>
                    {
                        u.HubUserToken = hubSessionInfo.HubUserToken;
                        u.HubIdpSessionId = hubSessionInfo.HubIdpSessionId;
                    });

                }
                catch (Exception ex)
                {
                    LogHelper.Error("Exception in PutConnectedUserInfo: " + ex.Message);
                }

                // Use GetCurrentUserCredentials to fetch user credentials from DB or server
                var (userCredentials, userSerial) = await GetCurrentUserCredentials();
                // GetCurrentUserCredentials reads CurrentUser afresh rather than using newUser.
                // The list, its count and the serial are then written together in one update.
                Manager.Instance.UpdateCurrentUser(u =>
                {
                    u.Credentials = userCredentials;
                    u.Serial = userSerial;
                    u.CredentialCount = userCredentials.Count;
                });

            }, "UserManager::ConnectNewUser");
        }

        /// <summary>
        /// Runs after a successful connect. For logins it reports the unlock with the current
        /// user's details. It then credits the stats with one unlock plus the length of the
        /// credential's password as keystrokes saved. For logins with a credential other than the
        /// computer account, it also schedules the AD expiry check. Errors at any step are logged
        /// and end the remaining steps.
        /// </summary>
        private void PostConnectNewUserForLogin(Guid credID, bool isLogin = false)
        {
            try
            {
                if (isLogin == true)
                {
                    var currentUser = CurrentUser;
                    if (currentUser != null)
                    {
                        var info = new UserInfo
                        {
                            ID = currentUser.UserID,
                            DisplayName = currentUser.UserName,
                            DeviceAddress = currentUser.DeviceIdentifier,
                            DeviceType = (int)currentUser.DeviceType,
                            DeviceSerial = currentUser.SerialNumber,
                            Email = currentUser.Email,
                            EmployeeId = currentUser.EmployeeId
                        };

                        ExternalApiManager.UpdateUnlockEvents(info);
                    }

                }

                //Update password generated for stats
                var length = 0;
                var computerId = RegistryAccess.ReadComputerID();
                // The computer-account credential is recognised by the ID stored in the registry.
                // Its password comes from settings, not from the credential table.
                if (credID == computerId) // Computer account
                {
                    if (CurrentSettings.ComputerPassword != null)
                    {
                        // Only the decrypted length is kept, and it is counted as keystrokes
                        // saved. For example, a 12-character password adds 12 to
                        // DailyKeystrokesSaved.
                        length = CryptoService.Decrypt(CurrentSettings.ComputerPassword).Length;
                    }
                }
                else
                {
                    var credential = AsyncHelper.RunSync(() => DBAccessSecure.GetCredentialAsync(x => x.ID == credID));
                    // A missing credential, or one without a password, adds 0 keystrokes but still
                    // counts as an unlock.
                    if (credential?.Password != null)
                    {
                        length = CryptoService.Decrypt(credential.Password).Length;
                    }
                }
                CurrentStats.DailyUnlocks++;
                CurrentStats.DailyKeystrokesSaved += length;
                // Called on every unlock. It uploads and resets only once a day has passed;
                // otherwise it just saves the counters updated above.
                UploadStatsToServer();

                // The AD check looks the credential up in the database by ID, so the computer
                // account, which lives in settings, is left out.
                if (isLogin == true && credID != computerId)
                {
                    ADPasswordExpiryCheck(credID);
                }

            }
            catch (Exception e)
            {
                LogHelper.Error("PostConnectNewUserForLogin: " + e.Message);
            }
        }

        /// <summary>
        /// Ends the current session. The hub is told in the background, and the disconnect event
        /// and message are deposited only when a user was connected. The finally block resets BLE,
        /// NFC, current-user and inactivity state even when nobody was connected or a deposit
        /// threw, so callers run it unconditionally before a new connect.
        /// </summary>
        internal void DisconnectUser()
        {
            ConnectedUser? userToDisconnect = null;
            var currentUser = CurrentUser;

            try
            {
                if (currentUser != null)
                {
                    // The ID is copied to a local so the background task still has it after
                    // ResetCurrentUser in the finally block clears the current user.
                    var userIdToDisconnect = currentUser.UserID;
                    userToDisconnect = currentUser;

                    SafeTask.Run(async () =>
                    {
                        bool result = await Server!.PutDisconnectedUserInfo(userIdToDisconnect);

                        // Only the first 8 characters of the user ID are written to the log.
                        LogHelper.Info($"{userIdToDisconnect.ToString().Substring(0, 8)}: PutDisconnectedUserInfo: {result}");
                    }, "UserManager::DisconnectUser");

                    DepositEventManager.DepositEvent(EventType.UserDisconnected);
                    NotificationsManager.DepositInfoMessage("Disconnected User: " + userToDisconnect.UserName);
                }

            }
            catch (Exception e)
            {
                LogHelper.Warn("DisconnectUser: " + e.Message);
            }
            finally
            {
                // currentUser?.DeviceIdentifier is null when nobody was connected, and that null
                // is passed on as is.
                BLEManager!.CleanupOnDisconnect(currentUser?.DeviceIdentifier);
                NFCManager!.ClearLastNFCDevice();
                Manager.Instance.ResetCurrentUser();
                InactivityLockManager?.ClearAll();
            }

        }

        /// <summary>
        /// Validates a login request from the credential provider and starts the connect in the
        /// background, returning Success at once. Success therefore means only that the request was
        /// accepted; the connect result is only logged. Here only UserID must be set, while
        /// DeviceID and CredentialID go through unchecked, and an OTP request ignores DeviceID
        /// anyway.
        /// </summary>
        internal Result EnqueueConnectUserFromCP(ConnectCredentialDto? dto)
        {
            if (dto == null)
                return Result.Fail("Invalid request format", HttpStatusCode.BadRequest);

            if (!dto.IsLogin)
                return Result.Fail("Not a login request", HttpStatusCode.BadRequest);

            if (dto.UserID == Guid.Empty)
                return Result.Fail("UserID is required", HttpStatusCode.BadRequest);

            // DTO fields are copied to locals so the background task works on values captured now.
            var credentialId = dto.CredentialID;
            var deviceId = dto.DeviceID;
            var userId = dto.UserID;
            var isOtp = dto.IsOtp;

            // Kick off a "dynamic" background task; it won’t block the response
            SafeTask.Run(() =>
            {
                try
                {
                    // isLogin true makes PostConnectNewUserForLogin report the unlock and run the
                    // AD expiry check.
                    var result = ConnectCredential(credentialId, deviceId, userId, true, isOtp);
                    LogHelper.Info($"LoginConnectUser UserID::{CommonUtilities.MaskSecret(userId)} isOtp::{isOtp} Result::{result}");
                }
                catch (Exception e)
                {
                    LogHelper.Error("LoginConnectUser failed: " + e.Message);
                }

            }, "LoginConnect");

            return Result.Success();
        }

        /// <summary>
        /// Returns the current user's credentials and serial, taken from the hub in online mode or
        /// from the database otherwise. No connected user, or no database row, gives an empty list
        /// and serial -1, matching the provisional serial set in ConnectNewUser.
        /// </summary>
        private async Task<(List<Credential> userCredentials, int userSerial)> GetCurrentUserCredentials()
        {
            var userCredentials = new List<Credential>();
            var userSerial = -1;
            var user = CurrentUser;
            if (user == null)
                return (userCredentials, -1);

            if (SettingsManager.IsOnlineMode)
            {
                (userCredentials, userSerial) = await Server!.GetCurrentUserCredentials(user.UserID);
            }
            else
            {
                // Now DB read with DB Lock
                var dbuser = await DBAccessSecure.GetUserAsync(x => x.ID == user.UserID, true);
                if (dbuser != null)
                {
                    // The stored password bytes go into PasswordBytes unchanged, in the same
                    // stored form that PostConnectNewUserForLogin passes to CryptoService.Decrypt.
                    // A null or empty Meta becomes an empty string.
                    userCredentials = dbuser.Credentials.Select(x => new Credential
                    {
                        ID = x.ID,
                        Type = x.Type,
                        Username = x.Username,
                        Domain = x.Domain,
                        PasswordBytes = x.Password,
                        Secret = x.Secret,
                        Meta = string.IsNullOrEmpty(x.Meta) ? "" : x.Meta.ToString(),
                        ParentCredentialId = x.ParentCredentialId
                    }).ToList();
                    userSerial = dbuser.Serial;
                }
            }
            return (userCredentials, userSerial);
        }

        /// <summary>
        /// Runs in the background. Once at least a day has passed since LastDailyAccumulation, it
        /// posts the stats if the registry allows. It then folds the daily counters into the
        /// totals, zeroes them and stamps the time, whether or not the upload happened. It always
        /// ends by saving CurrentStats to the database.
        /// </summary>
        internal void UploadStatsToServer()
        {
            SafeTask.Run(() =>
            {
                // For example, a last accumulation at 09:00 yesterday and a current time of 08:59
                // give about 0.999 days, so nothing is sent or reset until 09:00.
                if ((DateTime.Now - CurrentStats.LastDailyAccumulation).TotalDays >= 1)
                {
                    // Send Daily Stats to AI / Generics hub first
                    if (RegistryAccess.GetStatsUpload() == true)
                    {
                        try
                        {
                            // Using anonymous types for clarity
                            var stats = new
                            {
                                macAddress = Environment.MachineName,
                                osVersion = Environment.OSVersion.Version.ToString(),
                                gkVersion = Assembly.GetEntryAssembly()!.GetName().Version!.ToString(),
                                retailType = CurrentSettings.IsEnterprise ? "enterprise" : "retail",
                                loginMethod = SettingsManager.ActiveLoginMethod,
                                totalLocks = CurrentStats.TotalLocks,
                                totalUnlocks = CurrentStats.TotalUnlocks,
                                totalKeystrokesSaved = CurrentStats.TotalKeystrokesSaved,
                                totalTimeSaved = CurrentStats.TotalTimeSecuredMinutes,
                                dailyStats = new[] {
                            new {
                                    // The daily entry is stamped with the send time, not with the
                                    // day the counters cover.
                                    dateTime = DateTime.Now,
                                    locks = CurrentStats.DailyLocks,
                                    unlocks = CurrentStats.DailyUnlocks,
                                    keystrokesSaved = CurrentStats.DailyKeystrokesSaved,
                                    timeSaved = CurrentStats.DailyTimeSecuredMinutes
                            }
                        }
                            };
                            // The body is the anonymous object above serialized by Json.NET, with
                            // property names exactly as written. The POST is sent synchronously
                            // inside the background task, and any failure is only logged.
                            var wc = new WebClient();
                            wc.Headers.Add("Accept", "plain/text");
                            wc.Headers.Add("Content-Type", "application/json");
                            wc.UploadString(STATS_URI, "POST", JsonConvert.SerializeObject(stats));
                            LogHelper.Info("Daily statistics sent to server");
                        }
                        catch (Exception ex)
                        {
                            LogHelper.Error(ex, "Failed to send daily statistics to server");
                        }
                    }

                    // Accumulate daily to total
                    // Make sure these are reset before we save the data to DB.
                    CurrentStats.TotalKeystrokesSaved += CurrentStats.DailyKeystrokesSaved;
                    // Accumulation runs even when upload is disabled or threw. Those daily numbers
                    // then reach the server only as part of the totals in a later upload.
                    CurrentStats.TotalTimeSecuredMinutes += CurrentStats.DailyTimeSecuredMinutes;
                    // For example, TotalLocks 100 and DailyLocks 7 become TotalLocks 107, and
                    // DailyLocks is then reset to 0 below.
                    CurrentStats.TotalLocks += CurrentStats.DailyLocks;
                    CurrentStats.TotalUnlocks += CurrentStats.DailyUnlocks;

                    // Reset daily
                    CurrentStats.DailyKeystrokesSaved = 0;
                    CurrentStats.DailyTimeSecuredMinutes = 0;
                    CurrentStats.DailyLocks = 0;
                    CurrentStats.DailyUnlocks = 0;
                    // Stamping the current time restarts the one-day window from this moment, not
                    // from midnight.
                    CurrentStats.LastDailyAccumulation = DateTime.Now;

                    LogHelper.Info("Daily statistics reset");
                }

                // Finally save the stats in DB.
                // This must have DBLock
                AsyncHelper.RunSync(() => DBAccessSecure.UpdateAsync(CurrentStats));

            }, "UserManager::UploadStatsToServer");
        }

        /// <summary>
        /// Skipped when the expiry window setting is 0 or the hub is not online. Otherwise it waits
        /// 5 seconds, loads the credential and, for AD or AD smart-card types, asks how many days
        /// remain before the password expires. When that number is between 1 and the setting, it
        /// launches the AD update app with the credential ID and the day count.
        /// </summary>
        internal void ADPasswordExpiryCheck(Guid id)
        {
            if (CurrentSettings.AdPasswordExpiryDays != 0 && Server?.HubInfo?.Status == ServerStatus.Online)
            {
                SafeTask.Run(async () =>
                {
                    await Task.Delay(5000); // Wait for Autotype to finish.
                    try
                    {
                        var credential = await DBAccessSecure.GetCredentialAsync(x => x.ID == id);
                        if (credential != null)
                        {
                            if (credential.Type == CredentialType.AD || credential.Type == CredentialType.ADSmartcard)
                            {

                                var pe = ADUtilities.PasswordExpiryDays(credential.Username, credential.Domain);
                                LogHelper.Info($"Password Expiry::{credential.Domain}\\{credential.Username}::{pe}");
                                // For example, with a setting of 14, pe 10 launches the update,
                                // while pe 0 or less and pe 20 do not.
                                if (pe > 0 && pe <= CurrentSettings.AdPasswordExpiryDays)
                                {
                                    GateKeeperApps.LaunchADUpdate(credential.ID.ToString(), pe.ToString(), uint.MaxValue);
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        LogHelper.Error("PasswordExpriyTaskError: " + e.Message);
                    }
                }, "UserManager::ADPasswordExpiryCheck");
            }
        }
        /// <summary>
        /// Compares emails ignoring case by lowering both sides. A user with a null or empty Email
        /// is excluded before the comparison.
        /// </summary>
        internal async Task<GKUser?> FindByEmail(string email)
        {
            return await DBAccessSecure.GetUserAsync(
                x => x != null && !string.IsNullOrEmpty(x.Email) && x.Email.ToLower() == email.ToLower());
        }

        #region API Spec Methods
        /// <summary>
        /// Returns a copy of the current user, not the live record. The token is checked by
        /// Helpers.TokenNullOrValid against the session token before anything is copied.
        /// </summary>
        internal Task<Result<ConnectedUser>> ReqHandler_GetCurrentUser(string? source = null, string? token = null)
        {
            // 1. Zero-copy read of the “current user” via a local variable  
            var user = CurrentUser;
            if (user == null)
                return Task.FromResult(Result<ConnectedUser>.Fail("No user connected", HttpStatusCode.NotFound));


            // 2. Authorization check (if needed)
            if (!Helpers.TokenNullOrValid(token, user.Token))
                return Task.FromResult(Result<ConnectedUser>.Fail("Unauthorized user token", HttpStatusCode.Unauthorized));

            // Credentials, Token, HubUserToken and HubIdpSessionId are not copied, so the session
            // token, hub tokens and credential list are left out of this response.
            return Task.FromResult(Result<ConnectedUser>.Success(new ConnectedUser
            {

                Serial = user.Serial,
                UserID = user.UserID,
                DeviceID = user.DeviceID,
                CredentialID = user.CredentialID,
                DeviceType = user.DeviceType,
                SerialNumber = user.SerialNumber,
                DeviceIdentifier = user.DeviceIdentifier,
                ConnectTime = user.ConnectTime,
                UnlockProbability = user.UnlockProbability,
                MotionProbability = user.MotionProbability,
                UserName = user.UserName,
                Email = user.Email,
                EmployeeId = user.EmployeeId,
                Battery = user.Battery,
                Signal = user.Signal,
                Decision = user.Decision,
                MotionDecision = user.MotionDecision,
                Secured = user.Secured,
                LastSeenTime = user.LastSeenTime,
                FirmwareVersion = user.FirmwareVersion,
                UpdatingFirmware = user.UpdatingFirmware,
                CredentialCount = user.CredentialCount,
                DeviceCount = user.DeviceCount,
                ApplicationCount = user.ApplicationCount,
                LockCount = user.LockCount,
                IsOTP = user.IsOTP,
                Message = user.Message,
                OTPVerified = user.OTPVerified
            }));
        }

        /// <summary>
        /// Updates the name, email, phone and employee ID of the connected user only. Checks run in
        /// order: session, body, ID match, required fields, email format, then hub reachability in
        /// enterprise mode. In enterprise mode the hub must accept the change first; then the live
        /// session and finally the database are updated.
        /// </summary>
        internal async Task<Result> ReqHandler_UpdateUser(LocalServerDto.UpdateUserDto dto)
        {
            var cu = CurrentUser;
            if (cu == null)
                return Result.Fail("No user connected", HttpStatusCode.NotFound);

            if (dto == null)
                return Result.Fail("Invalid request format", HttpStatusCode.BadRequest);

            if (cu.UserID != dto.UserID)
                return Result.Fail("Mismatched user ID", HttpStatusCode.BadRequest);

            if (string.IsNullOrEmpty(dto.Name) || string.IsNullOrEmpty(dto.Email))
                return Result.Fail("Name and Email are required", HttpStatusCode.BadRequest);

            if (!CommonUtilities.IsValidEmail(dto.Email))
                return Result.Fail("Invalid email format", HttpStatusCode.BadRequest);

            if (CurrentSettings.IsEnterprise && Server!.HubInfo.Status != ServerStatus.Online)
                return Result.Fail("Hub not connected", HttpStatusCode.ServiceUnavailable);

            // DB read with DB Lock
            var user = await DBAccessSecure.GetUserAsync(x => x.ID == dto.UserID);
            if (user == null)
                return Result.Fail("User not found", HttpStatusCode.NotFound);

            // Name and Email are known to be non-empty at this point, so the fallbacks matter only
            // for Phone and EmployeeId. An empty value there keeps the stored one, so this call
            // cannot clear them.
            user.Name = string.IsNullOrEmpty(dto.Name) ? user.Name : dto.Name;
            user.Email = string.IsNullOrEmpty(dto.Email) ? user.Email : dto.Email;
            user.Phone = string.IsNullOrEmpty(dto.Phone) ? user.Phone : dto.Phone;
            user.EmployeeId = string.IsNullOrEmpty(dto.EmployeeId) ? user.EmployeeId : dto.EmployeeId;

            if (CurrentSettings.IsEnterprise)
            {
                // A hub rejection returns Conflict before the live session or the database is
                // updated.
                if (!await Server!.PutUser(user))
                    return Result.Fail("Unable to update user on Hub", HttpStatusCode.Conflict);
            }

            // update current user
            Manager.Instance.UpdateCurrentUser(u =>
            {
                u.UserName = user.Name;
                u.Email = user.Email;
                u.EmployeeId = user.EmployeeId;
            });

            // The database write comes after the session update, so the session already shows the
            // new values while the write is in progress.
            await DBAccessSecure.UpdateUserAsync(user);

            return Result.Success();
        }
        /// <summary>
        /// Hands out the session token once UserCredentialsManager accepts the PIN or OTP code.
        /// This is the token that ReqHandler_VerifyUserToken and the token checks on other handlers
        /// compare against.
        /// </summary>
        internal Task<Result<LocalServerDto.UserToken>> ReqHandler_GetUserToken(string pin)
        {
            var u = CurrentUser;
            if (u == null)
                return Task.FromResult(Result<LocalServerDto.UserToken>.Fail("User not connected", HttpStatusCode.NotFound));

            if (string.IsNullOrEmpty(pin))
                return Task.FromResult(Result<LocalServerDto.UserToken>.Fail("PIN or OTP Code not sent", HttpStatusCode.BadRequest));

            // Only the code is passed; the connected user is not given to VerifyPinOrOtpCode here.
            var isPinOk = UserCredentialsManager.VerifyPinOrOtpCode(pin);
            if (isPinOk == false)
                return Task.FromResult(Result<LocalServerDto.UserToken>.Fail("Invalid PIN or OTP Code", HttpStatusCode.Unauthorized));

            return Task.FromResult(Result<LocalServerDto.UserToken>.Success(new LocalServerDto.UserToken { Token = u.Token.ToString() }));
        }

        /// <summary>
        /// Looks up every credential matching the PIN and tries them in order, stopping at the
        /// first that connects. A null result, an empty list or no successful connect all end in
        /// NotFound. An exception inside ConnectCredential counts as a failed attempt, and the loop
        /// moves on.
        /// </summary>
        internal Task<Result> ReqHandler_ConnectUser(string pin)
        {
            if (string.IsNullOrEmpty(pin))
                return Task.FromResult(Result.Fail("PIN is required", HttpStatusCode.BadRequest));

            var credentials = CredentialProviderManager.FindCredentialsForConnectUserWithPin(pin);
            if (credentials?.Credentials != null)
            {
                foreach(var credential in credentials.Credentials)
                {
                    var ok = ConnectCredential(credential.CredentialID, credential.DeviceID, credential.UserID, false, false);
                    if (ok == true)
                        return Task.FromResult(Result.Success());
                }
            }

            return Task.FromResult(Result.Fail("No credentials matched", HttpStatusCode.NotFound));
        }

        /// <summary>
        /// id must parse as a Guid. Each match connects with isOtp true, so
        /// ConnectCredentialWithOtp ignores the DeviceID, and the first credential whose user
        /// exists wins.
        /// </summary>
        internal Task<Result> ReqHandler_ConnectUserWithOTP(string id, string code)
        {
            if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(code))
                return Task.FromResult(Result.Fail("Both ID and code are required", HttpStatusCode.BadRequest));

            if (!Guid.TryParse(id, out var userID))
                return Task.FromResult(Result.Fail("Invalid user ID format", HttpStatusCode.BadRequest));

            var credentials = CredentialProviderManager.FindCredentialsForConnectUserWithOtp(userID, code);
            // An empty list falls through the loop to the same NotFound message as a null one.
            if (credentials == null || credentials.Credentials == null)
                return Task.FromResult(Result.Fail("Invalid OTP or no credentials found", HttpStatusCode.NotFound));

            foreach (var credential in credentials.Credentials)
            {
                var ok = ConnectCredential(credential.CredentialID, credential.DeviceID, credential.UserID, false, true);
                if (ok == true)
                    return Task.FromResult(Result.Success());
            }

            return Task.FromResult(Result.Fail("Invalid OTP or no credentials found", HttpStatusCode.NotFound));
        }

        /// <summary>
        /// Same first-match loop as the PIN path, but with the smart-card lookup. An empty pin is
        /// not rejected here and goes straight to FindCredentialsForConnectUserWithSmartcard.
        /// </summary>
        internal Task<Result> ReqHandler_ConnectUserSmartCard(string pin)
        {
            var credentials = CredentialProviderManager.FindCredentialsForConnectUserWithSmartcard(pin);
            if (credentials != null && credentials.Credentials != null)
            {
                foreach (var credential in credentials.Credentials)
                {
                    var ok = ConnectCredential(credential.CredentialID, credential.DeviceID, credential.UserID, false, false);
                    if (ok == true)
                        return Task.FromResult(Result.Success());
                }
            }

            return Task.FromResult(Result.Fail("Invalid PIN or no credentials found", HttpStatusCode.NotFound));
        }

        /// <summary>
        /// The token is compared as a parsed Guid, not as text. Guid.TryParse accepts several
        /// formats, such as with or without dashes or braces, so the same token written another way
        /// still matches. A mismatch returns BadRequest.
        /// </summary>
        internal Task<Result> ReqHandler_VerifyUserToken(string token)
        {
            var u = CurrentUser;
            if (u == null)
                return Task.FromResult(Result.Fail("No user connected", HttpStatusCode.NotFound));

            if (string.IsNullOrEmpty(token))
                return Task.FromResult(Result.Fail("Token is required", HttpStatusCode.BadRequest));

            var cur = u.Token;
            if (!Guid.TryParse(token, out var tok) || cur != tok)
                return Task.FromResult(Result.Fail("Invalid token", HttpStatusCode.BadRequest));

            return Task.FromResult(Result.Success());
        }

        /// <summary>
        /// Same as ReqHandler_GetUserToken, except that an incorrect code returns BadRequest
        /// instead of Unauthorized.
        /// </summary>
        internal Task<Result<LocalServerDto.UserToken>> ReqHandler_VerifyPin(string pin)
        {
            var u = CurrentUser;
            if (u == null)
                return Task.FromResult(Result<LocalServerDto.UserToken>.Fail("No user connected", HttpStatusCode.NotFound));
            
            if (string.IsNullOrEmpty(pin))
                return Task.FromResult(Result<LocalServerDto.UserToken>.Fail("PIN is required", HttpStatusCode.BadRequest));

            var isPinOk = UserCredentialsManager.VerifyPinOrOtpCode(pin);
            if (isPinOk == false)
                return Task.FromResult(Result<LocalServerDto.UserToken>.Fail("Incorrect PIN or OTP Code", HttpStatusCode.BadRequest));

            return Task.FromResult(Result<LocalServerDto.UserToken>.Success(new LocalServerDto.UserToken { Token = u.Token.ToString() }));
        }

        /// <summary>
        /// Unlike the PIN checks, the code is validated with ValidateOTP against the connected
        /// user's ID.
        /// </summary>
        internal Task<Result> ReqHandler_ValidateOtp(string code)
        {
            var u = CurrentUser;
            if (u == null)
                return Task.FromResult(Result.Fail("No user connected", HttpStatusCode.NotFound));

            if (string.IsNullOrEmpty(code))
                return Task.FromResult(Result.Fail("OTP Code is required", HttpStatusCode.BadRequest));

            var isPinOk = UserCredentialsManager.ValidateOTP(u.UserID, code);
            if (isPinOk == false)
                return Task.FromResult(Result.Fail("Invalid OTP Code", HttpStatusCode.Unauthorized));

            return Task.FromResult(Result.Success());
        }

        /// <summary>
        /// After the PIN or OTP check, creates a new 8-character random code, stores only its hash
        /// (on the hub first in enterprise mode, then in the database) and returns the plain code
        /// once. Each call replaces the previously stored hash.
        /// </summary>
        internal async Task<Result<LocalServerDto.UserRecoveryCode>> ReqHandler_GetRecoveryCode(string pin)
        {
            var u = CurrentUser;
            if (u == null)
                return Result<LocalServerDto.UserRecoveryCode>.Fail("User not connected", HttpStatusCode.NotFound);

            if (string.IsNullOrEmpty(pin))
                return Result<LocalServerDto.UserRecoveryCode>.Fail("PIN is required", HttpStatusCode.BadRequest);

            var isPinOk = UserCredentialsManager.VerifyPinOrOtpCode(pin);
            if (isPinOk == false)
                return Result<LocalServerDto.UserRecoveryCode>.Fail("Invalid PIN or OTP Code", HttpStatusCode.Unauthorized);

            var user = await DBAccessSecure.GetUserAsync(x => x.ID == u.UserID);
            if (user == null)
                return Result<LocalServerDto.UserRecoveryCode>.Fail("User not found", HttpStatusCode.NotFound);

            var code = CommonUtilities.GenerateRandomString((8));
            var bytes = CommonUtilities.ComputeHash(code);

            if (CurrentSettings.IsEnterprise)
            {
                // A hub failure returns before RecoveryHash is set, so the stored hash stays as it
                // was.
                if (!await Server!.PutRecoveryCode(user.ID, bytes))
                    return Result<LocalServerDto.UserRecoveryCode>.Fail("Unable to save recovery code to server", HttpStatusCode.ServiceUnavailable);
            }

            user.RecoveryHash = bytes;
            await DBAccessSecure.UpdateUserAsync(user);

            return Result<LocalServerDto.UserRecoveryCode>.Success(new LocalServerDto.UserRecoveryCode { RecoveryCode = code });
        }

        /// <summary>
        /// Builds OTP enrolment data without saving anything. An existing encrypted secret is
        /// decrypted and reused; otherwise a new 56-character random secret is created. The plain
        /// secret and the QR string are returned, and a new secret is stored only when
        /// ReqHandler_OTPSetupVerification succeeds with it.
        /// </summary>
        internal async Task<Result<LocalServerDto.OTPSetupDto>> ReqHandler_OTPSetup(string email)
        {
            var u = CurrentUser;
            if (u == null)
                return Result<LocalServerDto.OTPSetupDto>.Fail("No user connected", HttpStatusCode.NotFound);
            
            if (string.IsNullOrEmpty(email))
                return Result<LocalServerDto.OTPSetupDto>.Fail("Email is required", HttpStatusCode.BadRequest);

            if (CurrentSettings.IsEnterprise && Server!.HubInfo.Status != ServerStatus.Online)
                return Result<LocalServerDto.OTPSetupDto>.Fail("Hub is not connected", HttpStatusCode.ServiceUnavailable);

            var user = await DBAccessSecure.GetUserAsync(x => x.ID == u.UserID);
            if (user == null)
                return Result<LocalServerDto.OTPSetupDto>.Fail("User not found", HttpStatusCode.NotFound);

            // Reusing a stored secret keeps codes from an app already enrolled with it valid.
            var secret = user.Secret != null
                ? CryptoService.Decrypt(user.Secret)
                : CommonUtilities.GenerateRandomString(56);

            var base64 = Helpers.GenerateQRCodeAsString(secret, email);

            return Result<LocalServerDto.OTPSetupDto>.Success(new LocalServerDto.OTPSetupDto
            {
                UserId = user.ID,
                Email = email,
                Secret = secret,
                Base64 = base64
            });
        }

        /// <summary>
        /// Commits OTP enrolment. The DTO must belong to the connected user, and its code must
        /// validate against the secret sent back in the DTO. Then OTPVerified, Email and the
        /// encrypted secret are set, pushed to the hub in enterprise mode, mirrored on the live
        /// session and saved to the database.
        /// </summary>
        internal async Task<Result> ReqHandler_OTPSetupVerification(LocalServerDto.OTPSetupDto dto)
        {
            var u = CurrentUser;
            if (u == null)
                return Result.Fail("No user connected", HttpStatusCode.NotFound);

            if (dto == null)
                return Result.Fail("Invalid request format", HttpStatusCode.BadRequest);

            if (u.UserID != dto.UserId)
                return Result.Fail("Unauthorized", HttpStatusCode.Unauthorized);

            if (CurrentSettings.IsEnterprise && Server!.HubInfo.Status != ServerStatus.Online)
                return Result.Fail("Hub is not connected", HttpStatusCode.ServiceUnavailable);

            var user = await DBAccessSecure.GetUserAsync(x => x.ID == dto.UserId);
            if (user == null)
                return Result.Fail("User not found", HttpStatusCode.NotFound);

            // The secret comes from the request, because a first-time secret from
            // ReqHandler_OTPSetup exists only in the client's copy until this method stores it.
            var validated = UserCredentialsManager.ValidateOTP(dto.Secret, dto.Code);
            if (validated == false)
                return Result.Fail("OTP validation failed", HttpStatusCode.Unauthorized);

            // OTP verified
            user.OTPVerified = true;
            user.Email = dto.Email;
            user.Secret = CryptoService.Encrypt(dto.Secret);

            if (CurrentSettings.IsEnterprise)
            {
                // A hub refusal returns before the session flag and the database are changed.
                if (!await Server!.PutUser(user))
                    return Result.Fail("Unable to update user in Hub", HttpStatusCode.ServiceUnavailable);
            }

            // Also update current users OTP verified status
            u.OTPVerified = true;

            // Update DB
            await DBAccessSecure.UpdateUserAsync(user);

            return Result.Success();
        }

        /// <summary>
        /// HubIdpSessionId is set by the background hub registration in ConnectNewUser. Right after
        /// a connect, or when that registration failed, it is still null, and NotFound is returned.
        /// </summary>
        internal Task<Result<LocalServerDto.UserHubIdpSessionId>> ReqHandler_GetHubIdpSessionId()
        {
            var u = CurrentUser;
            if (u == null)
                return Task.FromResult(Result<LocalServerDto.UserHubIdpSessionId>.Fail("No user connected", HttpStatusCode.NotFound));

            var sesId = u.HubIdpSessionId;
            if (sesId == null)
                return Task.FromResult(Result<LocalServerDto.UserHubIdpSessionId>.Fail("Unable to get session ID", HttpStatusCode.NotFound));

            return Task.FromResult(Result<LocalServerDto.UserHubIdpSessionId>.Success(new LocalServerDto.UserHubIdpSessionId { HubIdpSessionId = sesId }));
        }

        /// <summary>
        /// Forwards the approval decision for an IdP flow to the hub, together with the user's hub
        /// session ID. The same null-session rule applies as in ReqHandler_GetHubIdpSessionId, and
        /// the hub's false reply becomes ServiceUnavailable.
        /// </summary>
        internal async Task<Result> ReqHandler_SendIdpSessionCode(string flowId, bool approved)
        {
            var u = CurrentUser;
            if (u == null)
                return Result.Fail("No user connected", HttpStatusCode.NotFound);

            if (CurrentSettings.IsEnterprise && Server!.HubInfo.Status != ServerStatus.Online)
                return Result.Fail("Hub is not connected", HttpStatusCode.ServiceUnavailable);

            var sesId = u.HubIdpSessionId;
            if (sesId == null)
                return Result.Fail("Unable to get session ID", HttpStatusCode.NotFound);

            var resp = await Server!.PostIdpFlowIdAndSessionCode(u.UserID, flowId, sesId, approved);
            return !resp ? Result.Fail("Failed to send session code to Hub", HttpStatusCode.ServiceUnavailable) : Result.Success();
        }

        /// <summary>
        /// Returns the user FindByEmail matched, mapped to the API type. Secret is copied in the
        /// form stored on the user record.
        /// </summary>
        internal async Task<Result<GateKeeperUser>> ReqHandler_FindUserByEmail(string email)
        {
            if (string.IsNullOrEmpty(email))
                return Result<GateKeeperUser>.Fail("Email is required", HttpStatusCode.ServiceUnavailable);

            var user = await FindByEmail(email);
            if (user == null)
                return Result<GateKeeperUser>.Fail("User not found", HttpStatusCode.NotFound);

            return Result<GateKeeperUser>.Success(new GateKeeperUser
            {
                ID = user.ID,
                Name = user.Name,
                Email = user.Email,
                OTPVerified = user.OTPVerified,
                Secret = user.Secret
            });
        }
        /// <summary>
        /// Lists users who own a device whose BLE decision is Match. Devices and users are each
        /// loaded in one bulk query. Each user appears once, with the first matching device met.
        /// Errors are logged, and whatever was collected so far is still returned as success.
        /// </summary>
        internal async Task<Result<List<NearbyUser>>> ReqHandler_GetNearbyUsers()
        {
            var near = new List<NearbyUser>();

            try
            {
                // Grab the keys where decision == Unlock
                var unlockDeviceIds = BLEManager!.KeyAllDecisions
                    .Where(i => i.Value.Item2 == DecisionType.Match)
                    .Select(i => i.Key)
                    .ToList();


                // An empty match set returns an empty success list without touching the database.
                if (unlockDeviceIds.Count == 0)
                    return Result<List<NearbyUser>>.Success(near);

                // Bulk load all devices for those IDs
                var devices = (await DBAccessSecure.GetDevicesAsync(x => unlockDeviceIds.Contains(x.DeviceID))).ToList();
                if (devices.Count == 0)
                    return Result<List<NearbyUser>>.Success(near);

                // Grab unique user IDs
                var userIds = devices.Select(d => d.UserID).Distinct().ToList();

                // Bulk load all users in one query
                var users = await DBAccessSecure.GetUsersAsync(x => userIds.Contains(x.ID), includeDevices: false); // Not using devices here.
                // userIds is distinct, so ToDictionary sees no duplicate keys.
                var userDict = users.ToDictionary(u => u.ID);

                foreach (var d in devices)
                {
                    // A device whose owner did not load is skipped rather than failing the whole
                    // list.
                    if (!userDict.TryGetValue(d.UserID, out var user))
                        continue;

                    // Prevent duplicates in case multiple devices map to the same user
                    if (near.Any(x => x.ID == user.ID))
                        continue;

                    near.Add(new NearbyUser
                    {
                        ID = user.ID,
                        DeviceAddress = d.DeviceID,
                        DeviceSerial = d.SerialNumber,
                        DeviceType = d.Type,
                        DisplayName = user.Name,
                        Email = user.Email,
                        EmployeeId = user.EmployeeId
                    });
                }

            }
            catch (Exception ex)
            {
                LogHelper.Error(ex.Message);
            }

            return Result<List<NearbyUser>>.Success(near);
        }

        /// <summary>
        /// Lists nearby users with a Match decision, other than the current user, who could take
        /// over the session. With a computer username configured, every such user qualifies.
        /// Otherwise the user needs a credential with the same username, domain and password bytes
        /// as the current one. Errors for one device skip only that device, and an empty result
        /// returns NotFound.
        /// </summary>
        internal async Task<Result<List<NearbyUser>>> ReqHandler_GetSwitchableUsers()
        {
            var switchable = new List<NearbyUser>();

            try
            {
                var currentUser = CurrentUser;
                if (currentUser == null)
                    return Result<List<NearbyUser>>.Fail("No user connected", HttpStatusCode.NotFound);

                // Current user's device and Password
                var currentCred = await DBAccessSecure.GetCredentialAsync(x => x.ID == currentUser.CredentialID, false); // Using with current password
                // Without a computer username, the current credential is the only basis for
                // comparison, so its absence ends the search early.
                if (currentCred == null && string.IsNullOrEmpty(CurrentSettings.ComputerUsername))
                    return Result<List<NearbyUser>>.Fail("No switchable users found", HttpStatusCode.NotFound);

            // Grab the keys where decision == Unlock from the safe dict
            var unlockDeviceIds = BLEManager!.KeyAllDecisions
                .Where(i => i.Value.Item2 == DecisionType.Match)
                .Select(i => i.Key)
                .ToHashSet();

                // ToHashSet removed duplicate identifiers; each device is then loaded one at a
                // time, with its owner.
                foreach (var deviceId in unlockDeviceIds)
                {
                    try
                    {
                        // Get user for the nearby device, also validate password with the current users password
                        var newDevice = await DBAccessSecure.GetDeviceAsync(x => x.DeviceID == deviceId, true);
                        if (newDevice == null)
                            continue;

                        // newDevice.GKUser is asserted non-null. A null there throws, and the
                        // catch below moves on to the next device.
                        var newUser = await DBAccessSecure.GetUserAsync(x => x.ID == newDevice.GKUser!.ID);
                        if (newUser == null) 
                            continue;

                        // If this user is already in there, move on to the next device
                        if (switchable.Any(x => x.ID == newUser.ID))
                            continue;

                        // Prevent same user
                        if (newUser.ID == currentUser.UserID)
                            continue;
                    
                        // With a computer username set, every candidate matches without looking at
                        // credentials. Otherwise password equality is byte-for-byte on the stored
                        // form, so only identically stored passwords match.
                        var credsMatch = string.IsNullOrEmpty(CurrentSettings.ComputerUsername) == false || 
                                        newUser.Credentials.Any(x =>
                                            x.Username == currentCred!.Username &&
                                            x.Domain == currentCred.Domain &&
                                            x.Password.SequenceEqual(currentCred.Password));

                        if (credsMatch)
                        {
                            switchable.Add(new NearbyUser
                            {
                                ID = newUser.ID,
                                DeviceAddress = newDevice.DeviceID,
                                DisplayName = newUser.Name,
                                DeviceSerial = newDevice.SerialNumber,
                                DeviceType = newDevice.Type,
                                EmployeeId = newUser.EmployeeId,
                                Email = newUser.Email
                            });
                        }
                    }
                    catch (Exception)
                    {
                        // There was some issue getting the user, but we can still get the next user. So continue;
                        continue;
                    }
                }

                // An empty list is reported as NotFound instead of an empty success.
                if (switchable.Count == 0)
                    return Result<List<NearbyUser>>.Fail("No switchable users found", HttpStatusCode.NotFound);
            }
            catch (Exception ex)
            {
                LogHelper.Error(ex.Message);
            }

            return Result<List<NearbyUser>>.Success(switchable);
        }

        /// <summary>
        /// Switches the session to a nearby user. Asking for the current user is a no-op success.
        /// The first of the new user's devices with a Match decision is chosen. The credential is
        /// the computer account when a computer username is set, otherwise the new user's
        /// credential equal to the current one by username, domain and password bytes.
        /// </summary>
        internal async Task<Result> ReqHandler_SwitchUser(Guid userID)
        {
            var currentUser = CurrentUser;
            if (currentUser == null)
                return Result.Fail("No user connected", HttpStatusCode.NotFound);

            // Same user
            if (userID == currentUser.UserID)
                return Result.Success();

            // Load the new user (with full navigation properties)
            var newUser = await DBAccessSecure.GetUserAsync(x => x.ID == userID, true, true); // Locking required.
            if (newUser == null)
                return Result.Fail("User not found", HttpStatusCode.NotFound);

            // Find a nearby device
            var newDeviceID = Guid.Empty;
            foreach (var device in newUser.Devices)
            {
                if (BLEManager!.KeyAllDecisions.TryGetValue(device.DeviceID, out var decision))
                {
                    if (decision.Item2 == DecisionType.Match)
                    {
                        // The database ID is kept, while the BLE map is keyed by the device
                        // identifier string; ConnectCredentialWithDevice looks the device up by
                        // this database ID.
                        newDeviceID = device.ID;
                        break;
                    }
                }
            }

            if (newDeviceID == Guid.Empty)
                return Result.Fail("No nearby devices found", HttpStatusCode.NotFound);

            // Match equivalent credential
            var newCredentialID = Guid.Empty;
            if (!string.IsNullOrEmpty(CurrentSettings.ComputerUsername))
            {
                // Switching to computer password
                newCredentialID = RegistryAccess.ReadComputerID();
            }
            else
            {
                // Switching to user password
                var currentCred = await DBAccessSecure.GetCredentialAsync(x => x.ID == currentUser.CredentialID, false);
                if (currentCred == null)
                    return Result.Fail("Credential not found", HttpStatusCode.NotFound);

                var newCred = newUser.Credentials.FirstOrDefault(x =>
                    x.Username == currentCred.Username &&
                    x.Domain == currentCred.Domain &&
                    x.Password.SequenceEqual(currentCred.Password));

                if (newCred == null)
                    return Result.Fail("Credential not found", HttpStatusCode.NotFound);

                newCredentialID = newCred.ID;
            }

            // isLogin is false, so a switch neither reports an unlock nor runs the AD expiry
            // check. ConnectCredential disconnects the current user before connecting the new one.
            var ok = ConnectCredential(newCredentialID, newDeviceID, newUser.ID, false, false);
            if (ok == true)
                return Result.Success();

            return Result.Fail("Unable to switch user", HttpStatusCode.NotFound);
        }

        /// <summary>
        /// Exposes the PIN lookup result without connecting anyone. The top-level flags are copied,
        /// and each match becomes a FindCredentialInfo carrying its IDs and PIN-expired state.
        /// </summary>
        internal Task<Result<FindCredentialsInfo>> ReqHandler_FindCredentials(string pin)
        {
            if (string.IsNullOrEmpty(pin))
                return Task.FromResult(Result<FindCredentialsInfo>.Fail("PIN is required", HttpStatusCode.BadRequest));

            var credentials = CredentialProviderManager.FindCredentialsForConnectUserWithPin(pin);
            if (credentials == null)
                return Task.FromResult(Result<FindCredentialsInfo>.Fail("No credentials found", HttpStatusCode.NotFound));

            var response = new FindCredentialsInfo
            {
                SuperUser = credentials.SuperUser,
                Message = credentials.Message,
                Help = credentials.Help,
                ResponseCode = credentials.ResponseCode
            };

            foreach (var cred in credentials.Credentials)
            {
                response.Credentials.Add(new FindCredentialInfo
                {
                    DisplayName = cred.DisplayName,
                    UserID = cred.UserID,
                    CredentialID = cred.CredentialID,
                    DeviceID = cred.DeviceID,
                    PINExpired = cred.PINExpired
                });
            }


            return Task.FromResult(Result<FindCredentialsInfo>.Success(response));
        }

        /// <summary>
        /// Requires all three IDs to be set, then connects through the device branch with isLogin
        /// false.
        /// </summary>
        internal Task<Result> ReqHandler_ConnectCredential(ConnectCredentialDto dto)
        {
            if (dto == null)
                return Task.FromResult(Result.Fail("Invalid request format", HttpStatusCode.BadRequest));

            if (dto.UserID == Guid.Empty || dto.DeviceID == Guid.Empty || dto.CredentialID == Guid.Empty)
                return Task.FromResult(Result.Fail("UserID, DeviceID and CredentialID are required", HttpStatusCode.BadRequest));

            var ok = ConnectCredential(dto.CredentialID, dto.DeviceID, dto.UserID, false, false);
            if (ok == true)
                return Task.FromResult(Result.Success());

            return Task.FromResult(Result.Fail("Unable to connect credential", HttpStatusCode.NotFound));
        }

        /// <summary>
        /// Asks the hub for a SAML assertion for the given audience, using the connected user's
        /// email as subject and the hub IdP session ID, which may still be null. The response's
        /// Username is overwritten with that email before it is returned.
        /// </summary>
        internal async Task<Result<LocalServerDto.SamlAssertionResponse>> ReqHandler_GetSamlAssertion(string audience)
        {
            // no body needed – just check user/hub
            var user = CurrentUser;
            if (user == null)
                return Result<LocalServerDto.SamlAssertionResponse>.Fail("No user connected", HttpStatusCode.NotFound);

            if (string.IsNullOrEmpty(audience))
                return Result<LocalServerDto.SamlAssertionResponse>.Fail("Audience is required", HttpStatusCode.BadRequest);

            var subject = user.Email;
            var hubIdpSessionId = user.HubIdpSessionId;

            var response = await Server!.PostSamlAssertionRequest(user.UserID, audience, subject, hubIdpSessionId);
            if (response == null)
                return Result<LocalServerDto.SamlAssertionResponse>.Fail("Unable to generate SAML assertion", HttpStatusCode.InternalServerError);

            // Overide with current username
            response.Username = subject;
            return Result<LocalServerDto.SamlAssertionResponse>.Success(response);
        }
        #endregion
    }
}
