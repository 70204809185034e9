/*
 * Serves local requests for device settings and status. Each ReqHandler_ method reads or changes
 * the shared GKSettings object, or the managers reached through the IAppContext given to the
 * constructor, and returns a Result that carries an HTTP status code on failure. Computed
 * properties derive the online mode, the default login type, the login method for the current hour
 * and the kiosk state from the current settings each time they are read, and feed the status and
 * settings responses. Sensitivity values and range indexes are kept in step through two fixed
 * tables, used by SetLockAndUnlockRange and ReqHandler_SetSetting. Registration, database reset,
 * feedback upload and app launches hand off to the hub server, AD checks, the event manager,
 * helper apps and an HTTP upload.
 */
using GateKeeper.BLE;
using GateKeeper.Common;
using GateKeeper.Common.LocalServerDto;
using GateKeeper.Core.HubAccess;
using GateKeeper.Core.Util;
using GateKeeper.Cryptography;
using GateKeeper.DBSecure;
using GateKeeper.DBSecure.Models;
using GateKeeper.Native.Windows;
using GateKeeper.Registry;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using TimeoutTimer = System.Timers.Timer;

namespace GateKeeper.Core

{
    public class SettingsManager
    {
        /// <summary>
        /// Lock sensitivity for each lock range: the index 0..3 is the range number stored in
        /// LockRange, so range 2 means 0.15 and range 3 means 0. ReqHandler_SetSetting indexes this
        /// table directly with the range a client sends, and SetLockAndUnlockRange snaps arbitrary
        /// sensitivities onto these entries.
        /// </summary>
        internal double[] LOCK_SENSITIVITY { get; } = new double[] { 0.5, 0.3, 0.15, 0 };
        /// <summary>
        /// Unlock sensitivity for unlock ranges 0..2, indexed the same way; values fall from range
        /// 0 (0.8) to range 2 (0.5).
        /// </summary>
        internal double[] UNLOCK_SENSITIVITY { get; } = new double[] { 0.8, 0.7, 0.5 };

        private readonly IAppContext _context;

        /// <summary>
        /// Keeps only the context; every other member reads its managers and settings from it on
        /// demand.
        /// </summary>
        public SettingsManager(IAppContext context)
        {
            _context = context;
        }

        /// <summary>
        /// Each of these goes back to the context on every read rather than caching, so settings or
        /// managers replaced in the context are seen on the next call. UserConnected is true
        /// whenever a user object is present.
        /// </summary>
        private GKSettings CurrentSettings => _context.CurrentSettings;
        private BLEManager BLEManager => _context.BLEManager;
        private NFCManager NFCManager => _context.NFCManager;
        private ServerSync Server => _context.Server;
        private ConnectedUser CurrentUser => _context.CurrentUser;
        private UserManager UserManager => _context.UserManager;
        private DBManager DBManager => _context.DBManager;
        private NotificationsManager NotificationsManager => _context.NotificationsManager;
        private DBAccessSecure DBAccessSecure => _context.DBAccessSecure;
        private DepositEventManager DepositEventManager => _context.DepositEventManager;
        private GKPinSettings CurrentPinSettings => _context.CurrentPinSettings;
        private bool UserConnected => CurrentUser != null;

        /// <summary>
        /// GlobalIsOnlineMode acts as an override: -1 defers to the local IsOnlineMode flag, 1
        /// forces online, and any other value, 0 for example, means offline. A failure while
        /// reading, such as missing settings, yields offline.
        /// </summary>
        internal bool IsOnlineMode
        {
            get
            {
                try
                {
                    return CurrentSettings.GlobalIsOnlineMode == -1 ? CurrentSettings.IsOnlineMode : CurrentSettings.GlobalIsOnlineMode == 1;
                }
                catch (Exception)
                {
                }
                return false;
            }
        }

        internal CPLoginType DefaultLogin
        {
            get
            {
                try
                {
                    // DeviceDefault means the choice is taken from LocalAuthenticator instead.
                    // Whichever authenticator is used then maps Fido to KeyLogin, TOTP to
                    // TokenLogin and anything else to AutoLogin. Example: DefaultAuthenticator
                    // DeviceDefault with LocalAuthenticator TOTP gives TokenLogin. Any exception
                    // falls back to AutoLogin.
                    return CurrentSettings.DefaultAuthenticator == AuthenticatorMethod.DeviceDefault ?
                    (CurrentSettings.LocalAuthenticator == AuthenticatorMethod.Fido ? CPLoginType.KeyLogin :
                        (CurrentSettings.LocalAuthenticator == AuthenticatorMethod.TOTP ? CPLoginType.TokenLogin : CPLoginType.AutoLogin)) :
                        (
                            CurrentSettings.DefaultAuthenticator == AuthenticatorMethod.Fido ? CPLoginType.KeyLogin :
                        (CurrentSettings.DefaultAuthenticator == AuthenticatorMethod.TOTP ? CPLoginType.TokenLogin : CPLoginType.AutoLogin)
                        );
                }
                catch (Exception) { return CPLoginType.AutoLogin; }
            }
        }

        internal LoginMethod ActiveLoginMethod
        {
            get
            {
                // With no work-hours schedule, the normal login method applies at all times.
                if (string.IsNullOrEmpty(CurrentSettings.WorkHours))
                {
                    return CurrentSettings.LoginMethod;
                }

                try
                {
                    // WorkHours holds a JSON list indexed by DayOfWeek, so entry 0 is Sunday and
                    // entry 6 is Saturday. Bad JSON, a list too short for today's index or a null
                    // entry throws and ends in the catch below.
                    List<WorkHours> workHours = JsonConvert.DeserializeObject<List<WorkHours>>(CurrentSettings.WorkHours);
                    WorkHours currentDay = workHours[(int)DateTime.Now.DayOfWeek];

                    // The window is inclusive at both ends, from StartTime to StartTime plus
                    // Hours. Example: StartTime 09:00 and Hours 8 give 09:00 to 17:00, so 17:00
                    // still uses LoginMethod and 17:01 switches to OffHoursLoginMethod. TimeOfDay
                    // never reaches 24 hours, so a window running past midnight only covers that
                    // day up to midnight; the early hours after it are judged by the next day's
                    // entry.
                    if (DateTime.Now.TimeOfDay >= currentDay.StartTime && DateTime.Now.TimeOfDay <= currentDay.StartTime + TimeSpan.FromHours(currentDay.Hours))
                    {
                        return CurrentSettings.LoginMethod;
                    }
                    else
                    {
                        return CurrentSettings.OffHoursLoginMethod;
                    }
                }
                catch (Exception)
                {
                    // Any parse or lookup failure keeps the normal login method rather than the
                    // off-hours one.
                    return CurrentSettings.LoginMethod;
                }
            }
        }
        /// <summary>
        /// Kiosk mode needs a stored username and domain that are non-empty, plus a password that
        /// is merely non-null, so an empty password still counts. Missing settings mean not a
        /// kiosk.
        /// </summary>
        internal bool IsKiosk => CurrentSettings != null && !string.IsNullOrEmpty(CurrentSettings.ComputerUsername) && !string.IsNullOrEmpty(CurrentSettings.ComputerDomain) && CurrentSettings.ComputerPassword != null;
        /// <summary>
        /// False while settings are absent, otherwise the stored flag.
        /// </summary>
        internal bool ShowConnectUser => CurrentSettings != null && CurrentSettings.ShowConnectUser;

        /// <summary>
        /// Snaps both sensitivities onto the table values and records the matching range index.
        /// Unlock is handled first because the last lock branch reads the UnlockRange chosen here.
        /// </summary>
        internal void SetLockAndUnlockRange()
        {
            // Unlock bands: 0.8 and up becomes 0.8 (range 0), 0.7 up to 0.8 becomes 0.7 (range 1),
            // and anything lower, even below 0.5, becomes 0.5 (range 2). Example: 0.75 becomes 0.7
            // with range 1.
            if (CurrentSettings.UnlockSensitivity >= UNLOCK_SENSITIVITY[0])
            {
                CurrentSettings.UnlockSensitivity = UNLOCK_SENSITIVITY[0];
                CurrentSettings.UnlockRange = 0;
            }
            else if (CurrentSettings.UnlockSensitivity >= UNLOCK_SENSITIVITY[1])
            {
                CurrentSettings.UnlockSensitivity = UNLOCK_SENSITIVITY[1];
                CurrentSettings.UnlockRange = 1;
            }
            else
            {
                CurrentSettings.UnlockSensitivity = UNLOCK_SENSITIVITY[2];
                CurrentSettings.UnlockRange = 2;
            }

            // Lock bands are checked from the low end: below 0.05 becomes 0 (range 3), up to 0.15
            // becomes 0.15 (range 2), up to 0.3 becomes 0.3 (range 1), and anything higher becomes
            // 0.5 (range 0).
            if (CurrentSettings.LockSensitivity < 0.05)
            {
                CurrentSettings.LockSensitivity = LOCK_SENSITIVITY[3];
                CurrentSettings.LockRange = 3;
            }
            else if (CurrentSettings.LockSensitivity <= LOCK_SENSITIVITY[2])
            {
                CurrentSettings.LockSensitivity = LOCK_SENSITIVITY[2];
                CurrentSettings.LockRange = 2;
            }
            else if (CurrentSettings.LockSensitivity <= LOCK_SENSITIVITY[1])
            {
                CurrentSettings.LockSensitivity = LOCK_SENSITIVITY[1];
                CurrentSettings.LockRange = 1;
            }
            else if (CurrentSettings.UnlockRange != 2)
            {
                CurrentSettings.LockSensitivity = LOCK_SENSITIVITY[0];
                CurrentSettings.LockRange = 0;
            }
            else
            {
                // Above 0.3 with unlock range 2, the lock value is capped at 0.3 instead of 0.5,
                // so it stays below the unlock value of 0.5. Example: unlock 0.6 and lock 0.45 end
                // as unlock 0.5 (range 2) and lock 0.3 (range 1).
                CurrentSettings.LockSensitivity = LOCK_SENSITIVITY[1];
                CurrentSettings.LockRange = 1;
            }
        }

        internal void RemoveAutoLoginSettings()
        {
            // Drops a non-manual login method back to Manual unless LoginMethodPolicy is set,
            // which leaves the configured method in place. Only the in-memory settings change
            // here; nothing in this method saves them.
            if (!CurrentSettings.LoginMethodPolicy && CurrentSettings.LoginMethod != LoginMethod.Manual)
            {
                CurrentSettings.LoginMethod = LoginMethod.Manual;
            }
        }

        /// <summary>
        /// Builds a status snapshot synchronously and returns it as a completed task; nothing here
        /// awaits.
        /// </summary>
        internal Task<Result<ClientStatus>> ReqHandler_GetClientStatus()
        {
            int scCount = 0;
            if (NFCManager.NFC != null)
            {
                // The smart-card count is the number of reader entries whose state differs from
                // the default ReaderState value. With no NFC object or no state map it stays 0.
                var readerStates = NFCManager.NFC.CurrentReaderStates;
                if (readerStates != null)
                    scCount = readerStates.Count(x => x.Value != default(ReaderState));
            }
            // Without a server object the hub reads as Initializing, with DateTime.MinValue for
            // both sync times.
            ServerStatus status = Server?.HubInfo.Status ?? ServerStatus.Initializing;
            DateTime lastServerSync = Server?.HubInfo.LastSynced ?? DateTime.MinValue;
            DateTime nextServerSync = Server?.HubInfo.NextSync ?? DateTime.MinValue;
            int bleCount = BLEManager.BLEAdaptersList != null ? BLEManager.BLEAdaptersList.Count() : 0;
            // No fingerprint scanners are counted; this field is always reported as 0.
            int fingerprintScannerCount = 0;
            Version version = Assembly.GetEntryAssembly().GetName().Version;
            // The hub URL is the host and port joined by a colon, or "--" when there is no server
            // object.
            string url = Server != null ? string.Format("{0}:{1}", Server.HubInfo.Host, Server.HubInfo.Port) : "--";
            ClientStatus clientStatus = new ClientStatus()
            {
                Version = version,
                VersionAsString = version.ToString(),
                ServerStatus = status,
                ServerSync = lastServerSync,
                NextServerSync = nextServerSync,
                ServerURL = url,
                BLECount = bleCount,
                FPCount = fingerprintScannerCount,
                SCCount = scCount,
                ComputerName = Environment.MachineName
            };

            return Task.FromResult(Result<ClientStatus>.Success(clientStatus));
        }

        /// <summary>
        /// Status for the credential provider. It counts adapters and readers like
        /// ReqHandler_GetClientStatus, and adds the login choices, the connected user and the
        /// access-lock state.
        /// </summary>
        internal Task<Result<CPClientStatus>> ReqHandler_GetCPStatus()
        {
            int scCount = 0;
            int bleCount = BLEManager != null && BLEManager.BLEAdaptersList != null ? BLEManager.BLEAdaptersList.Count() : 0;
            // An adapter counts toward GKBLE or WinBLE only while it is open and its name contains
            // the exact, case-sensitive text GateKeeper or Windows. A name containing both counts
            // in both.
            int gkBluetoothDevicesCount = BLEManager != null && BLEManager.BLEAdaptersList != null ? BLEManager.BLEAdaptersList.Count(x => x.IsOpen && x.Name.Contains("GateKeeper")) : 0;
            int windowsBluetoothDevicesCount = BLEManager != null && BLEManager.BLEAdaptersList != null ? BLEManager.BLEAdaptersList.Count(x => x.IsOpen && x.Name.Contains("Windows")) : 0;

            if (NFCManager.NFC != null)
            {
                var readerStates = NFCManager.NFC.CurrentReaderStates;
                if (readerStates != null)
                    scCount = readerStates.Count(x => x.Value != default(ReaderState));
            }
            // The fingerprint count is fixed at 0 here as well.
            int fpCount = 0;

            ServerStatus status = Server?.HubInfo.Status ?? ServerStatus.Initializing;
            // User fields fall back to DeviceType.None, an empty name and IsOtp false when nobody
            // is connected. ActiveLoginMethod and DefaultLogin are computed anew by the properties
            // above on this call.
            var result = new CPClientStatus()
            {
                ServerStatus = status,
                BLECount = bleCount,
                GKBLE = gkBluetoothDevicesCount,
                WinBLE = windowsBluetoothDevicesCount,
                FPCount = fpCount,
                SCCount = scCount,
                UserRegistrationEnabled = CurrentSettings.UserRegistrationEnabled,
                DeviceRegistrationEnabled = CurrentSettings.DeviceRegistrationEnabled,
                AuthenticatorTypes = CurrentSettings.AuthenticatorTypes,
                ActiveLoginMethod = ActiveLoginMethod,
                DefaultLogin = DefaultLogin,
                UserConnected = UserConnected,
                DeviceType = UserConnected ? CurrentUser.DeviceType : DeviceType.None,
                UserName = UserConnected ? CurrentUser.UserName : string.Empty,
                IsOtp = UserConnected && CurrentUser.IsOTP,
                AccessLockState = CurrentSettings.AccessLockState,
                AccessLockCountsLeft = CurrentSettings.AccessLockCountsLeft,
                AccessLockStartTime = CurrentSettings.AccessLockStartTime,
                AccessLockEndTime = CurrentSettings.AccessLockEndTime,
                AllowKioskPasswordUpdateFromClient = CurrentSettings.AllowKioskPasswordUpdateFromClient,
                IsKiosk = IsKiosk,
                ClientVersion = Manager.Instance != null ? Manager.Instance.ClientVersion : "Unknown",
                AllowSecureKeyExchange = CurrentSettings.AllowSecureKeyExchange
            };

            return Task.FromResult(Result<CPClientStatus>.Success(result));
        }

        internal Task<Result<Settings>> ReqHandler_GetSettings()
        {
            // Flattens every GKSettings value and its policy flag into the Settings DTO, casting
            // enum fields to int for transport. It adds the computed online mode, active login
            // method, default login and kiosk state, plus the last lock and unlock times from
            // Manager.Instance.
            try
            {
                return Task.FromResult(Result<Settings>.Success(new Settings()
                {
                    DBVersion = CurrentSettings.DBVersion,
                    IsEnterprise = CurrentSettings.IsEnterprise,
                    CurrentVersion = CurrentSettings.CurrentVersion,
                    Serial = CurrentSettings.Serial,
                    OverrideRegistry = CurrentSettings.OverrideRegistry,
                    ServerAddress = CurrentSettings.ServerAddress,
                    ServerPort = CurrentSettings.ServerPort,
                    AllowSecureKeyExchange = CurrentSettings.AllowSecureKeyExchange,
                    AllowSecureKeyExchangePolicy = CurrentSettings.AllowSecureKeyExchangePolicy,
                    AllowFirmwareUpdate = CurrentSettings.AllowFirmwareUpdate,
                    CredentialRegistrationEnabled = CurrentSettings.CredentialRegistrationEnabled,
                    DeviceRegistrationEnabled = CurrentSettings.DeviceRegistrationEnabled,
                    UserRegistrationEnabled = CurrentSettings.UserRegistrationEnabled,
                    SetRangeEnabled = CurrentSettings.SetRangeEnabled,
                    OverrideRegistryEnabled = CurrentSettings.OverrideRegistryEnabled,
                    LoginMethodPolicy = CurrentSettings.LoginMethodPolicy,
                    LoginMethod = (int)CurrentSettings.LoginMethod,
                    RequirePassword = (int)CurrentSettings.RequirePassword,
                    RequirePasswordPolicy = CurrentSettings.RequirePasswordPolicy,
                    MotionLockSensitivity = CurrentSettings.MotionLockSensitivity,
                    MotionLockSensitivityPolicy = CurrentSettings.MotionLockSensitivityPolicy,
                    HideDefaultOSLogin = CurrentSettings.HideDefaultOSLogin,
                    HideDefaultOSLoginPolicy = CurrentSettings.HideDefaultOSLoginPolicy,
                    ApplyWindowsLoginFilterToRemote = CurrentSettings.ApplyWindowsLoginFilterToRemote,
                    ApplyWindowsLoginFilterToRemotePolicy = CurrentSettings.ApplyWindowsLoginFilterToRemotePolicy,
                    ProximityLockMethodPolicy = CurrentSettings.ProximityLockMethodPolicy,
                    ProximityLockMethod = (int)CurrentSettings.ProximityLockMethod,
                    InactivityLockMethodPolicy = CurrentSettings.InactivityLockMethodPolicy,
                    InactivityLockMethod = (int)CurrentSettings.InactivityLockMethod,
                    ButtonLockMethodPolicy = CurrentSettings.ButtonLockMethodPolicy,
                    ButtonLockMethod = (int)CurrentSettings.ButtonLockMethod,
                    SensitivityPolicy = CurrentSettings.SensitivityPolicy,
                    Sensitivity = CurrentSettings.Sensitivity,
                    LockSensitivityPolicy = CurrentSettings.LockSensitivityPolicy,
                    LockSensitivity = CurrentSettings.LockSensitivity,
                    LockSensitivityCountPolicy = CurrentSettings.LockSensitivityCountPolicy,
                    LockSensitivityCount = CurrentSettings.LockSensitivityCount,
                    UnlockSensitiviyPolicy = CurrentSettings.UnlockSensitiviyPolicy,
                    UnlockSensitivity = CurrentSettings.UnlockSensitivity,
                    QuickReturnTimeoutPolicy = CurrentSettings.QuickReturnTimeoutPolicy,
                    QuickReturnTimeout = CurrentSettings.QuickReturnTimeout,
                    PINRequiredTimeoutPolicy = CurrentSettings.PINRequiredTimeoutPolicy,
                    PINRequiredTimeout = CurrentSettings.PINRequiredTimeout,
                    PreventTimeoutPolicy = CurrentSettings.PreventTimeoutPolicy,
                    PreventTimeout = CurrentSettings.PreventTimeout,
                    DeviceVisibilityTimeoutPolicy = CurrentSettings.DeviceVisibilityTimeoutPolicy,
                    DeviceVisibilityTimeout = CurrentSettings.DeviceVisibilityTimeout,
                    InactivityLockTimeoutPolicy = CurrentSettings.InactivityLockTimeoutPolicy,
                    InactivityLockTimeout = CurrentSettings.InactivityLockTimeout,
                    AllowedLoginTimes = CurrentSettings.AllowedLoginTimes,
                    NotificationsEnabled = CurrentSettings.NotificationsEnabled,
                    NotificationsEnabledPolicy = CurrentSettings.NotificationsEnabledPolicy,
                    AuthenticatorTypes = CurrentSettings.AuthenticatorTypes,
                    RemoteDisconnect = CurrentSettings.RemoteDisconnect,
                    RemoteDisconnectPolicy = CurrentSettings.RemoteDisconnectPolicy,
                    AppLaunchMethod = CurrentSettings.AppLaunchMethod,
                    AppLaunchMethodPolicy = CurrentSettings.AppLaunchMethodPolicy,
                    LicenseExpiration = CurrentSettings.LicenseExpiration,
                    LockDelay = CurrentSettings.LockDelay,
                    LockDelayPolicy = CurrentSettings.LockDelayPolicy,
                    UnlockDelay = CurrentSettings.UnlockDelay,
                    UnlockDelayPolicy = CurrentSettings.UnlockDelayPolicy,
                    AllowUserSwitching = CurrentSettings.AllowUserSwitching,
                    AllowUserSwitchingPolicy = CurrentSettings.AllowUserSwitchingPolicy,
                    WorkHours = CurrentSettings.WorkHours,
                    WorkHoursPolicy = CurrentSettings.WorkHoursPolicy,
                    OffHoursLoginMethod = (int)CurrentSettings.OffHoursLoginMethod,
                    OffHoursLoginMethodPolicy = CurrentSettings.OffHoursLoginMethodPolicy,
                    LockRange = CurrentSettings.LockRange,
                    LockRangePolicy = CurrentSettings.LockRangePolicy,
                    UnlockRange = CurrentSettings.UnlockRange,
                    UnlockRangePolicy = CurrentSettings.UnlockRangePolicy,
                    DefaultAuthenticator = CurrentSettings.DefaultAuthenticator,
                    LocalAuthenticator = CurrentSettings.LocalAuthenticator,
                    AccessLockDuration = CurrentSettings.AccessLockDuration,
                    AccessLockDurationPolicy = CurrentSettings.AccessLockDurationPolicy,
                    AccessLockThreshold = CurrentSettings.AccessLockThreshold,
                    AccessLockThresholdPolicy = CurrentSettings.AccessLockThresholdPolicy,
                    AccessLockClearOnReboot = CurrentSettings.AccessLockClearOnReboot,
                    AccessLockClearOnRebootPolicy = CurrentSettings.AccessLockClearOnRebootPolicy,
                    AccessLockState = CurrentSettings.AccessLockState,
                    AccessLockStartTime = CurrentSettings.AccessLockStartTime,
                    AccessLockEndTime = CurrentSettings.AccessLockEndTime,
                    AccessLockCountsLeft = CurrentSettings.AccessLockCountsLeft,
                    AdPasswordExpiryDays = CurrentSettings.AdPasswordExpiryDays,
                    AdPasswordExpiryDaysPolicy = CurrentSettings.AdPasswordExpiryDaysPolicy,
                    CanAddMultipleTokens = CurrentSettings.CanAddMultipleTokens,
                    CanAddMultipleTokensPolicy = CurrentSettings.CanAddMultipleTokensPolicy,
                    AllowUserProfileUpdate = CurrentSettings.AllowUserProfileUpdate,
                    AllowUserProfileUpdatePolicy = CurrentSettings.AllowUserProfileUpdatePolicy,
                    AllowKioskPasswordUpdateFromClient = CurrentSettings.AllowKioskPasswordUpdateFromClient,
                    AllowKioskPasswordUpdateFromClientPolicy = CurrentSettings.AllowKioskPasswordUpdateFromClientPolicy,
                    LastLockTime = Manager.Instance.LastLockTime,
                    LastUnlockTime = Manager.Instance.LastUnlockTime,
                    IsOnlineMode = IsOnlineMode,
                    ActiveLoginMethod = ActiveLoginMethod,
                    DefaultLogin = DefaultLogin,
                    IsKiosk = IsKiosk
                }));
            }
            catch (Exception ex)
            {
                // Any failure, such as missing settings, is logged and reported as NotFound with a
                // generic message; the exception text appears only in the log.
                LogHelper.Error(ex.Message);
                return Task.FromResult(Result<Settings>.Fail("Failed to get settings", HttpStatusCode.NotFound));
            }
        }

        internal Task<Result<HubInfo>> ReqHandler_GetHubInfo()
        {
            try
            {
                // Each field falls back on its own when there is no server: Initializing,
                // DateTime.MinValue, an empty host and port 0.
                var hubInfo = new HubInfo()
                {
                    Status = Server?.HubInfo.Status ?? ServerStatus.Initializing,
                    LastSynced = Server?.HubInfo.LastSynced ?? DateTime.MinValue,
                    NextSync = Server?.HubInfo.NextSync ?? DateTime.MinValue,
                    Host = Server?.HubInfo.Host ?? string.Empty,
                    Port = Server?.HubInfo.Port ?? 0
                };
                return Task.FromResult(Result<HubInfo>.Success(hubInfo));
            }
            catch (Exception ex)
            {
                LogHelper.Error(ex.Message);
                return Task.FromResult(Result<HubInfo>.Fail("Failed to get hub info", HttpStatusCode.NotFound));
            }
        }

        /// <summary>
        /// Applies one named setting given as a string value. Server address and port are handled
        /// separately. Everything else is set on the in-memory GKSettings by reflection, and then
        /// the whole settings object is written to the secure database.
        /// </summary>
        internal async Task<Result> ReqHandler_SetSetting(SetUserSettingDto setting)
        {
            try
            {
                if (setting.Name == "ServerAddress")
                {
                    // Address and port are written to the registry as a pair, taking the other
                    // half from the current settings, and then the database is reset. This path
                    // neither changes CurrentSettings nor saves through DBAccessSecure, and it
                    // returns at once.
                    RegistryAccess.WriteServerAddress(setting.Value, CurrentSettings.ServerPort.ToString());
                    DBManager.ResetDatabase();
                    return Result.Success();
                }

                if (setting.Name == "ServerPort")
                {
                    RegistryAccess.WriteServerAddress(CurrentSettings.ServerAddress, setting.Value);
                    DBManager.ResetDatabase();
                    return Result.Success();
                }

                if (setting.Name == "LockRange")
                {
                    // A range index also sets the matching sensitivity from the table. An index
                    // outside 0..3 throws and becomes the generic failure below. The reflection
                    // step that follows assigns LockRange again with the same parsed number.
                    var value = int.Parse(setting.Value);
                    CurrentSettings.LockRange = value;
                    CurrentSettings.LockSensitivity = LOCK_SENSITIVITY[value];
                }

                if (setting.Name == "UnlockRange")
                {
                    // Unlock ranges work the same way, with valid indexes 0..2. Example: "1"
                    // stores UnlockRange 1 and UnlockSensitivity 0.7.
                    var value = int.Parse(setting.Value);
                    CurrentSettings.UnlockRange = value;
                    CurrentSettings.UnlockSensitivity = UNLOCK_SENSITIVITY[value];
                }

                // The name must match a public instance property of GKSettings exactly, including
                // case; otherwise the call fails.
                var prop = typeof(GKSettings).GetProperty(setting.Name);
                if (prop == null)
                {
                    throw new Exception("Invalid setting name");
                }

                var propType = prop.PropertyType;
                object convertedValue;
                // Conversion depends on the property type. Doubles use the invariant culture, so
                // "0.5" parses but "0,5" does not. Bools accept true or false in any letter case.
                // Enums take the numeric value, which Enum.ToObject accepts even when no member is
                // defined for it. Any other property type is refused.
                if (propType == typeof(string))
                {
                    convertedValue = setting.Value;
                }
                else if (propType == typeof(int))
                {
                    convertedValue = int.Parse(setting.Value);
                }
                else if (propType == typeof(double))
                {
                    convertedValue = double.Parse(setting.Value, CultureInfo.InvariantCulture);
                }
                else if (propType == typeof(bool))
                {
                    convertedValue = bool.Parse(setting.Value);
                }
                else if (propType.IsEnum)
                {
                    convertedValue = Enum.ToObject(propType, int.Parse(setting.Value));
                }
                else
                {
                    throw new Exception("Invalid setting type");
                }

                // The value is live in CurrentSettings from here on. If a later step throws, it is
                // not rolled back even though the call reports failure.
                prop.SetValue(CurrentSettings, convertedValue, null);

                if (setting.Name == "HideDefaultOSLogin")
                {
                    var value = int.Parse(setting.Value);
                    // The value was already stored by reflection and is clamped here: only 0, 1 or
                    // 2 survive and anything else becomes 0, so "5" is saved as 0. The clamped
                    // value is then applied through Manager.Instance.
                    CurrentSettings.HideDefaultOSLogin = value == 0 || value == 1 || value == 2 ? value : 0;
                    Manager.Instance.SetHideDefaultOSLogin(Manager.Instance.CurrentSettings.HideDefaultOSLogin);
                }

                if (setting.Name == "ApplyWindowsLoginFilterToRemote")
                {
                    var value = int.Parse(setting.Value);
                    // The remote login filter gets the same clamp to 0, 1 or 2, after which the
                    // value is applied through Manager.Instance.
                    CurrentSettings.ApplyWindowsLoginFilterToRemote = value == 0 || value == 1 || value == 2 ? value : 0;
                    Manager.Instance.ApplyWindowsLoginFilterToRemote(CurrentSettings.ApplyWindowsLoginFilterToRemote);
                }

                // Saves the whole settings object, not just the changed field.
                await DBAccessSecure.UpdateAsync(CurrentSettings);

                return Result.Success();
            }
            catch (Exception ex)
            {
                LogHelper.Error(ex.Message);
                // Every failure, whether a bad name, a bad value or a save error, gives the same
                // NotFound result; only the log tells them apart.
                return Result.Fail("Failed to set setting", System.Net.HttpStatusCode.NotFound);
            }
        }

        internal Task<Result> ReqHandler_LaunchRangeSetup()
        {
            // Reports success when the range setup app reports that it launched, and NotFound
            // otherwise.
            if (GateKeeperApps.LaunchRangeSetup())
            {
                return Task.FromResult(Result.Success());
            }
            else
            {
                return Task.FromResult(Result.Fail("Failed to launch range setup", HttpStatusCode.NotFound));
            }
        }

        internal Task<Result> ReqHandler_LaunchADUpdate()
        {
            // Same shape as the range setup launch, but for the AD update app.
            if (GateKeeperApps.LaunchADUpdate())
            {
                return Task.FromResult(Result.Success());
            }
            else
            {
                return Task.FromResult(Result.Fail("Failed to launch AD Update app", HttpStatusCode.NotFound));
            }
        }

        internal Task<Result> ReqHandler_LaunchedAddOnApp(string appName, string userID, string computerName)
        {
            // Records an app launch event; only the app name is required.
            if (string.IsNullOrEmpty(appName))
            {
                return Task.FromResult(Result.Fail("App name is required", HttpStatusCode.BadRequest));
            }

            EventType eventType = EventType.AddOnAppLaunch;
            string lowered = appName.ToLowerInvariant();
            // Matching is case-insensitive and checks okta before rdp, so a name containing both
            // counts as an Okta launch. Example: "Remote RDP Client" lowers to text containing rdp
            // and gives RdpAppLaunch. Other names stay AddOnAppLaunch.
            if (lowered.Contains("okta"))
            {
                eventType = EventType.OktaAppLaunch;
            }
            else if (lowered.Contains("rdp"))
            {
                eventType = EventType.RdpAppLaunch;
            }

            // No computer name means a local event, and only generic add-on launches carry the app
            // name as the log message. With a computer name, a remote event is deposited with just
            // the type and that name.
            if (string.IsNullOrEmpty(computerName))
            {
                if (eventType == EventType.AddOnAppLaunch)
                {
                    DepositEventManager.DepositEvent(eventType, new LogDataObject() { Message = appName });
                }
                else
                {
                    DepositEventManager.DepositEvent(eventType);
                }
            }
            else
            {
                DepositEventManager.DepositRemoteEvent(eventType, computerName);
            }
            return Task.FromResult(Result.Success());
        }

        internal Task<Result<Notification>> ReqHandler_GetNotification()
        {
            // PopMessage supplies the next notification. Null means none is available and gives
            // NotFound. Otherwise its message, type and time are copied into the response DTO.
            var notification = NotificationsManager.PopMessage();
            if (notification == null)
            {
                return Task.FromResult(Result<Notification>.Fail("No message available", HttpStatusCode.NotFound));
            }

            return Task.FromResult(Result<Notification>.Success(new Notification
            {
                Message = notification.Message,
                Type = notification.Type,
                Time = notification.Time
            }));
        }

        internal Task<Result> ReqHandler_PauseButtonLock()
        {
            // Pauses button locking for 30 seconds on a separate thread while the request returns
            // at once. Each call starts its own thread, so overlapping calls do not extend the
            // pause: calls at 0 s and 20 s both clear it, and the first clear happens at 30 s.
            BLEManager.SetPauseButtonLocking(true);

            Thread pauseButtonLockThread = new Thread(() =>
            {
                // Sleep for 30 seconds, then resume button locking regardless of user's button locking mode
                Thread.Sleep(1000 * 30);
                BLEManager.SetPauseButtonLocking(false);
            });
            pauseButtonLockThread.Start();

            return Task.FromResult(Result.Success());
        }

        internal Task<Result> ReqHandler_SecureKeyExchange()
        {
            try
            {
                // Checks run in this order: a connected user, then a hub in Ready state in
                // enterprise mode only, and finally the BLE exchange itself. Non-enterprise setups
                // skip the hub check.
                if (CurrentUser == null)
                {
                    return Task.FromResult(Result.Fail("No user connected", HttpStatusCode.NotFound));
                }
                
                if (CurrentSettings.IsEnterprise && Server.HubInfo.Status != ServerStatus.Ready)
                {
                    return Task.FromResult(Result.Fail("Hub is not connected", HttpStatusCode.ServiceUnavailable));
                }

                if (BLEManager.SecureKeyExchange())
                {
                    return Task.FromResult(Result.Success());
                }
                else
                {
                    return Task.FromResult(Result.Fail("Failed to initiate secure key exchange", HttpStatusCode.BadRequest));
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error(ex.Message);
                // Unexpected errors are logged and reported with the same message and status as a
                // refused exchange.
                return Task.FromResult(Result.Fail("Failed to initiate secure key exchange", HttpStatusCode.BadRequest));
            }
        }

        internal async Task<Result<PwdMgrRules>> ReqHandler_GetPasswordManagerRules()
        {
            try
            {
                // Reads the single rules record and splits each comma-separated field into a list.
                // Entries are not trimmed, so "user, login" yields "user" and " login". An empty
                // field gives a list holding one empty string. A null field or null record throws
                // and ends in the BadRequest result below.
                var rules = await DBAccessSecure.SingleAsync<GKPwdMgrRules>();
                return Result<PwdMgrRules>.Success(new PwdMgrRules()
                {
                    UsernameMatchers = rules.UsernameMatchers.Split(',').ToList(),
                    UsernameExceptions = rules.UsernameExceptions.Split(',').ToList(),
                    PasswordMatchers = rules.PasswordMatchers.Split(',').ToList(),
                    PasswordExceptions = rules.PasswordExceptions.Split(',').ToList(),
                    OtpMatchers = rules.OtpMatchers.Split(',').ToList(),
                    OtpExceptions = rules.OtpExceptions.Split(',').ToList(),
                    ExcludeURLs = rules.ExcludeURLs.Split(',').ToList()
                });
            }
            catch (Exception ex)
            {
                LogHelper.Error(ex.Message);
            }
            return Result<PwdMgrRules>.Fail("Failed to get password manager rules", HttpStatusCode.BadRequest);
        }

        /// <summary>
        /// Validates the request and builds a new user with one device and an optional credential.
        /// In enterprise mode the user is registered with the hub first, and only then stored
        /// locally and logged as an event. The third Fail argument is a numeric code for the
        /// client, from the same set as the hub message table below.
        /// </summary>
        internal async Task<Result<RegisterSuccessDto>> ReqHandler_Register(RegisterDto dto)
        {
            try
            {
                // Check if user registration enabled
                if (!Manager.Instance.CurrentSettings.UserRegistrationEnabled)
                {
                    // Registration stays closed unless enabled; this flag is read through
                    // Manager.Instance rather than through the context.
                    return Result<RegisterSuccessDto>.Fail("User enrollment is not enabled", HttpStatusCode.NotFound);
                }

                // Check if the registration data is received
                if (dto == null)
                {
                    return Result<RegisterSuccessDto>.Fail("Invalid registration data", HttpStatusCode.BadRequest, 400);
                }

                // Check if invalid registration data received
                if (string.IsNullOrEmpty(dto.SerialNumber) || string.IsNullOrEmpty(dto.DeviceID) || string.IsNullOrEmpty(dto.Pin))
                {
                    return Result<RegisterSuccessDto>.Fail("Missing token or device info", HttpStatusCode.BadRequest, 400);
                }

                if (string.IsNullOrEmpty(dto.DisplayName) || string.IsNullOrEmpty(dto.Email))
                {
                    return Result<RegisterSuccessDto>.Fail("Name and Email are required", HttpStatusCode.BadRequest, 400);
                }

                if (!CurrentPinSettings.ValidatePIN(dto.Pin))
                {
                    // After the required-field checks, the PIN is tested against the PIN policy. A
                    // failure returns code 490 with the policy's own message.
                    return Result<RegisterSuccessDto>.Fail(CurrentPinSettings.GetMessage(), HttpStatusCode.BadRequest, 490);
                }

                // Validate the credentials if provided
                var isCredentialProvided = !string.IsNullOrEmpty(dto.Username) && !string.IsNullOrEmpty(dto.Password) && !string.IsNullOrEmpty(dto.Domain);
                // Credentials count as provided only when username, password and domain are all
                // non-empty. Partial credentials are dropped without error, and the user is
                // registered without one.
                if (isCredentialProvided)
                {
                    // A domain that, upper-cased, equals the machine name is replaced with
                    // Environment.MachineName itself, so the exact comparison for the Local
                    // credential type below matches.
                    if (string.IsNullOrEmpty(dto.Domain) || dto.Domain.ToUpper() == Environment.MachineName)
                    {
                        dto.Domain = Environment.MachineName;
                    }

                    // AD validation runs only when the client asks for it through Validate;
                    // otherwise the credential is stored without a check.
                    if (dto.Validate && !ADUtilities.ValidateCredential(dto.Username, dto.Domain, dto.Password))
                    {
                        return Result<RegisterSuccessDto>.Fail("Credential validation failed", HttpStatusCode.Unauthorized);
                    }
                }

                // Hashing pin
                var pinHash = CommonUtilities.ComputeHash(dto.Pin);
                // Credentials default to ADLocal and become Local only when the domain is exactly
                // the machine name. Without credentials, this type is never used.
                var credentialType = CredentialType.ADLocal;
                if (dto.Domain == Environment.MachineName)
                {
                    credentialType = CredentialType.Local;
                }

                // Generate recovery code
                string recoveryCode = CommonUtilities.GenerateRandomString(8);
                // The plain 8-character recovery code goes back to the client once in the
                // response; only its hash is stored on the user.
                var recoveryHash = CommonUtilities.ComputeHash(recoveryCode);

                DateTime PINExpireTime = DateTime.MaxValue;
                // A ResetRequiredDays of 0 or less means the PIN never expires
                // (DateTime.MaxValue). Example: 90 sets the expiry 90 days from now.
                if (CurrentPinSettings.ResetRequiredDays > 0)
                {
                    PINExpireTime = DateTime.Now + TimeSpan.FromDays(CurrentPinSettings.ResetRequiredDays);
                }

                // The 56-character secret is stored encrypted on the user, while the plain value
                // feeds the QR code in the success response.
                string secret = CommonUtilities.GenerateRandomString(56);

                // SecureKey bytes come from ASCII encoding, which turns any non-ASCII character
                // into '?'. An empty key is stored as null.
                var device = new GKDevice
                {
                    DeviceID = dto.DeviceID,
                    SerialNumber = dto.SerialNumber,
                    Type = (DeviceType)dto.Type,
                    PINHash = pinHash,
                    PINExpireTime = PINExpireTime,
                    PINResetTime = DateTime.Now,
                    SecureKey = string.IsNullOrEmpty(dto.SecureKey) ? null : ASCIIEncoding.ASCII.GetBytes(dto.SecureKey),
                };

                List<GKCredential> credentials = new List<GKCredential>();
                if (isCredentialProvided)
                {
                    credentials.Add(new GKCredential()
                    {
                        Type = credentialType,
                        Username = dto.Username,
                        Domain = dto.Domain,
                        Password = CryptoService.Encrypt(dto.Password),
                    });
                }

                // The new user starts at Serial 1 with exactly one device and zero or one
                // credential.
                GKUser user = new GKUser
                {
                    Name = dto.DisplayName,
                    Email = dto.Email,
                    Phone = dto.Phone,
                    PhoneExt = dto.PhoneExt,
                    Secret = CryptoService.Encrypt(secret),
                    RecoveryHash = recoveryHash,
                    Serial = 1,
                    Devices = new List<GKDevice>()
                    {
                        device
                    },
                    Credentials = credentials
                };

                // Maps hub error codes to user-facing text; codes not listed get a generic
                // message.
                var HubErrorMessages = new Dictionary<int, string>
                {
                    { 700, "No active licenses for Hub" },
                    { 701, "License limit reached. Cannot add more users." },
                    { 409, "User already registered" },
                    { 490, "PIN does not meet complexity requirements" },
                    { 412, "The email address is already assigned to a GateKeeper user" },
                    { 400, "GateKeeper Hub server rejected new enrollment request." }
                };

                try
                {
                    if (CurrentSettings.IsEnterprise)
                    {
                        // The hub call returns a success flag and a code. On refusal the code is
                        // passed back with status Conflict, and nothing is stored locally.
                        var result = await Server.PostUser(user);
                        if (!result.Item1)
                        {
                            if (!HubErrorMessages.TryGetValue(result.Item2, out string message))
                            {
                                message = "Unknown error occurred during user registration.";
                            }
                            return Result<RegisterSuccessDto>.Fail(message, HttpStatusCode.Conflict, result.Item2);
                        }
                    }
                }
                catch (UserRegistrationServerException ex)
                {
                    // A server exception carries its own code and is reported the same way, but
                    // with status OK.
                    if (!HubErrorMessages.TryGetValue(ex.Code, out string message))
                    {
                        message = "Unknown error occurred during user registration.";
                    }
                    return Result<RegisterSuccessDto>.Fail(message, HttpStatusCode.OK, ex.Code);
                }

                // Local storage happens only after the hub has accepted the user, or straight away
                // outside enterprise mode.
                await DBAccessSecure.AddUserAsync(user);

                // IDs are read after the insert; with no credential, the credential ID is
                // Guid.Empty.
                Guid deviceId = user.Devices.Count > 0 ? user.Devices[0].ID : Guid.Empty;
                Guid credId = user.Credentials.Count > 0 ? user.Credentials[0].ID : Guid.Empty;

                DepositEventManager.DepositEvent(EventType.UserRegister, user.ID, deviceId, credId);

                return Result<RegisterSuccessDto>.Success(new RegisterSuccessDto()
                {
                    Status = 200,
                    RecoveryCode = recoveryCode,
                    QRCode = Helpers.GenerateQRCodeAsString(secret, user.Email),
                    Message = "User registered successfully"
                });

            }
            catch (Exception ex)
            {
                LogHelper.Error(ex.Message);
            }
            // Any other exception is logged and reported as a generic InternalServerError.
            return Result<RegisterSuccessDto>.Fail("User registration failed", HttpStatusCode.InternalServerError);
        }

        internal Task<Result> ReqHandler_ResetDatabase(NetworkCredential adminCredential)
        {
            // Wipes the local database after verifying admin credentials. User name and password
            // must be non-empty, while the domain is passed through as given.
            if (adminCredential == null || string.IsNullOrEmpty(adminCredential.UserName) || string.IsNullOrEmpty(adminCredential.Password))
            {
                return Task.FromResult(Result.Fail("Admin credentials are required", HttpStatusCode.BadRequest));
            }

            if (!ADUtilities.ValidateAdminCredential(adminCredential.UserName, adminCredential.Domain, adminCredential.Password))
            {
                return Task.FromResult(Result.Fail("Invalid admin credentials", HttpStatusCode.BadRequest));
            }

            // The connected user is disconnected before the database reset runs.
            UserManager.DisconnectUser();
            DBManager.ResetDatabase();

            return Task.FromResult(Result.Success());
        }

        private static readonly string FEEDBACK_LOCATION = "https://feedback.example/api/v1/software/feedback";
        /// <summary>
        /// Logs and the temporary archive live in a GateKeeper subfolder of the common application
        /// data folder.
        /// </summary>
        private static readonly string LOG_FOLDER = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "GateKeeper");

        /// <summary>
        /// Zips the top-level .txt logs, uploads them with the sender's details, and cleans up in
        /// every case. Every failure is reported with status OK, so callers must check the result
        /// itself rather than the status.
        /// </summary>
        internal async Task<Result> ReqHandler_SendFeedback(FeedbackDto dto)
        {
            if (dto == null)
            {
                return Result.Fail("No feedback information received", HttpStatusCode.OK);
            }

            string tempFolder = Path.Combine(LOG_FOLDER, "TempFiles");
            string zipFilePath = Path.Combine(LOG_FOLDER, Environment.MachineName + "-logs.zip");
            List<string> tempFiles = new List<string>();

            try
            {
                // Ensure the temp folder exists
                Directory.CreateDirectory(tempFolder);

                // Remove existing zip file if present
                if (File.Exists(zipFilePath))
                {
                    File.Delete(zipFilePath);
                }

                // Only .txt files directly in the log folder are taken; the temp subfolder and the
                // zip do not match this search.
                string[] logFiles = Directory.GetFiles(LOG_FOLDER, "*.txt");
                if (logFiles.Length == 0)
                {
                    LogHelper.Warn("No log files found.");
                    // Returning here still runs the finally block, which removes the empty temp
                    // folder.
                    return Result.Fail("No log files found", HttpStatusCode.OK);
                }

                // Create ZIP archive
                using (var zip = ZipFile.Open(zipFilePath, ZipArchiveMode.Create))
                {
                    foreach (var file in logFiles)
                    {
                        try
                        {
                            // Copy file to temp folder with an added .tmp extension
                            string tempFilePath = Path.Combine(tempFolder, Path.GetFileName(file) + ".tmp");
                            // Each log is copied first and its entry built from the copy, under
                            // the original file name without .tmp. A file that cannot be copied or
                            // added is skipped with a warning, and the rest still go in.
                            File.Copy(file, tempFilePath, true);
                            tempFiles.Add(tempFilePath);

                            // Add copied temp file to ZIP
                            zip.CreateEntryFromFile(tempFilePath, Path.GetFileName(file));
                        }
                        catch (Exception ex)
                        {
                            LogHelper.Warn("Skipping file " + file + " - " + ex.Message);
                        }
                    }
                }

                // Ensure the ZIP has files before sending
                if (!File.Exists(zipFilePath) || new FileInfo(zipFilePath).Length == 0)
                {
                    LogHelper.Warn("No valid files were added to the ZIP.");
                    return Result.Fail("No valid log files to send", HttpStatusCode.OK);
                }

                // Read ZIP file bytes
                byte[] zipFileData = File.ReadAllBytes(zipFilePath);

                // Send ZIP file with the details as query parameters
                using (HttpClient client = new HttpClient())
                {
                    // Sender details travel as escaped query parameters, with "unknown" for a
                    // missing email and "No comments" for a missing body. The zip bytes form the
                    // request body as application/zip.
                    string queryParams = $"?email={Uri.EscapeDataString(dto.Email ?? "unknown")}"
                                       + $"&comments={Uri.EscapeDataString(dto.Body ?? "No comments")}"
                                       + $"&machinename={Uri.EscapeDataString(Environment.MachineName)}"
                                       + $"&osversion={Uri.EscapeDataString(Environment.OSVersion.Version.ToString())}"
                                       + $"&programversion={Uri.EscapeDataString(Assembly.GetEntryAssembly()?.GetName().Version.ToString() ?? "Unknown")}";

                    using (var content = new ByteArrayContent(zipFileData))
                    {
                        content.Headers.ContentType = new MediaTypeHeaderValue("application/zip");

                        HttpResponseMessage response = await client.PostAsync(FEEDBACK_LOCATION + queryParams, content);

                        if (!response.IsSuccessStatusCode)
                        {
                            // On a non-success status the response text is read only for the log;
                            // the caller gets a generic failure.
                            string resultText = await response.Content.ReadAsStringAsync();
                            LogHelper.Error($"Feedback upload failed: {response.StatusCode} - {resultText}");
                            return Result.Fail("Failed to upload feedback", HttpStatusCode.OK);
                        }
                    }
                }

                LogHelper.Info("Feedback submitted successfully.");
                return Result.Success();
            }
            catch (Exception ex)
            {
                LogHelper.Error(ex, "Unexpected error occurred.");
                return Result.Fail("Unexpected error occurred while sending feedback", HttpStatusCode.OK);
            }
            finally
            {
                // Cleanup: Remove all temporary files
                foreach (var file in tempFiles)
                {
                    // Temp copies, the temp folder and the zip are removed in separate try blocks,
                    // so one failed delete does not stop the others. The zip is deleted after a
                    // successful upload too.
                    try { File.Delete(file); }
                    catch (Exception ex)
                    {
                        LogHelper.Warn("Failed to delete temp file " + file + " - " + ex.Message);
                    }
                }
                try
                {
                    if (Directory.Exists(tempFolder))
                    {
                        Directory.Delete(tempFolder, true);
                    }
                }
                catch (Exception ex)
                {
                    LogHelper.Warn("Failed to delete temp folder - " + ex.Message);
                }

                try
                {
                    if (File.Exists(zipFilePath))
                    {
                        File.Delete(zipFilePath);
                    }
                }
                catch (Exception ex)
                {
                    LogHelper.Warn("Failed to delete zip file - " + ex.Message);
                }
            }
        }

        internal Task<Result> ReqHandler_CheckForUpdates()
        {
            // Success only when the update check reports updates; otherwise NotFound with a
            // no-updates message.
            if (GateKeeperApps.CheckForUpdates())
            {
                return Task.FromResult(Result.Success());
            }
            else
            {
                return Task.FromResult(Result.Fail("No updates available", HttpStatusCode.NotFound));
            }
        }
    }
}
