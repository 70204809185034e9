/*
 * Serves the local HTTP API through which client apps read and change the state held by the
 * Manager singleton: the connected user, the settings record, training flags, events and recovery
 * codes. The controller keeps no fields of its own, so every action reads or writes
 * Manager.Instance, and concurrent requests see one shared state. Most failures come back as 404,
 * and some checks use 400, 401, 409, 500 or 503 instead. Lock and unlock training spans several
 * calls: TrainLock or TrainUnlock stays open until TrainComplete or a two-minute timer clears the
 * counter, and IsTraining reports progress meanwhile. A recovery code issued by RecoveryCode is
 * later accepted by RecoverCredentials, which matches the same SHA-256 hash.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Web.Http;
using GateKeeper.BLE;
using GateKeeper.Common;
using GateKeeper.Common.LocalServerDto;
using GateKeeper.Core.Util;
using GateKeeper.DBSecure;
using GateKeeper.DBSecure.Models;
using Serilog;

namespace GateKeeper.Core.HTTPServer.Controllers
{
    public class UserSettingsController : ApiController
    {
        [HttpGet]
        public async System.Threading.Tasks.Task<IHttpActionResult> CountUsers()
        {
            var count = await Manager.Instance.DBAccessSecure.CountUsersAsync();

            return Ok(new
            {
                Count = count
            });
        }

        /// <summary>
        /// Resets only when the native admin check accepts the user name, domain and password; any
        /// other credential returns 404 and changes nothing. The connected user is disconnected
        /// first, and the database is reset only after that.
        /// </summary>
        [HttpPost]
        public async System.Threading.Tasks.Task<IHttpActionResult> FactoryReset([FromBody] NetworkCredential adminCredential)
        {
            if (Manager.Instance.Native.ValidateAdminCredential(adminCredential.UserName, adminCredential.Domain, adminCredential.Password))
            {
                Manager.Instance.DisconnectUser();
                Manager.Instance.ResetDatabase();
                return Ok();
            }

            return NotFound();
        }

        /// <summary>
        /// UpdateFirmware, SecureKeyExchange and LaunchRangeSetup each pass on the boolean from
        /// Manager or Native: true gives 200 and false gives 404, with no further detail.
        /// </summary>
        [HttpGet]
        public async System.Threading.Tasks.Task<IHttpActionResult> UpdateFirmware()
        {
            if (Manager.Instance.UpdateFirmware())
            {
                return Ok();
            }

            return NotFound();
        }

        [HttpGet]
        public async System.Threading.Tasks.Task<IHttpActionResult> SecureKeyExchange()
        {
            if (Manager.Instance.SecureKeyExchange())
            {
                return Ok();
            }

            return NotFound();
        }

        /// <summary>
        /// Raises PauseButtonLocking and returns at once, while a background thread lowers the flag
        /// 30 seconds later. A second call within that window starts its own timer, but the first
        /// timer still clears the flag when it fires, so the pause ends 30 seconds after the
        /// earliest pending call.
        /// </summary>
        [HttpGet]
        public async System.Threading.Tasks.Task<IHttpActionResult> PauseButtonLock()
        {
            Manager.Instance.PauseButtonLocking = true;
            new System.Threading.Thread(() =>
            {
                // 30000 ms is 30 seconds. The thread only sleeps and then writes the flag, so
                // nothing cancels it.
                System.Threading.Thread.Sleep(30000);
                Manager.Instance.PauseButtonLocking = false;
            }).Start();
            return Ok();
        }

        /// <summary>
        /// Returns whatever PopMessage yields. A null result means no message is waiting, and the
        /// client gets 404 rather than an empty body.
        /// </summary>
        [HttpGet]
        public async System.Threading.Tasks.Task<IHttpActionResult> QueryInfo()
        {
            var message = Manager.Instance.PopMessage();
            if (message != null)
            {
                return Ok(message);
            }

            return NotFound();
        }

        [HttpGet]
        public async System.Threading.Tasks.Task<IHttpActionResult> ResetTraining()
        {
            return Ok();
        }

        /// <summary>
        /// Training counts as active while either counter is nonzero. TrainLock and TrainUnlock set
        /// their counter, and TrainComplete or the recovery timer sets it back to 0.
        /// </summary>
        [HttpGet]
        public async System.Threading.Tasks.Task<IHttpActionResult> IsTraining()
        {
            var status = Manager.Instance.LockTrainTime != 0 || Manager.Instance.UnlockTrainTime != 0;
            return Ok(status);
        }

        /// <summary>
        /// Needs a connected user, or it returns 404. It pauses automatic locking, marks unlock
        /// training active and then holds this request open until UnlockTrainTime returns to 0. The
        /// response therefore arrives only after TrainComplete runs or the two-minute timer gives
        /// up.
        /// </summary>
        [HttpGet]
        public async System.Threading.Tasks.Task<IHttpActionResult> TrainUnlock()
        {
            if (Manager.Instance.UserConnected)
            {
                Log.Information("Starting unlock training...");
                Manager.Instance.PauseLocking = true;
                // Any nonzero value makes IsTraining and the wait loop below treat unlock training
                // as running.
                Manager.Instance.UnlockTrainTime = 20;
                var thread = new System.Threading.Thread(() =>
                {
                    try
                    {
                        Log.Information("Starting unlock training recovery timer...");
                        // 120000 ms is two minutes. If training is still marked active when the
                        // sleep ends, the timer clears the counter and re-enables locking, so an
                        // abandoned session does not leave locking paused.
                        System.Threading.Thread.Sleep(120000);
                        // A completion that happens before the timer fires has already set the
                        // counter to 0, so this check keeps the timer from touching state that
                        // TrainComplete has reset.
                        if (Manager.Instance.UnlockTrainTime != 0)
                        {
                            Manager.Instance.UnlockTrainTime = 0;
                            Manager.Instance.PauseLocking = false;
                            Log.Information("Unlock training not completed, state reset");
                        }
                    }
                    catch (System.Threading.ThreadInterruptedException) { }
                });
                thread.Start();
                // Polls every 100 ms, so the request returns within about 100 ms after the counter
                // becomes 0, whichever path clears it.
                while (Manager.Instance.UnlockTrainTime != 0)
                {
                    System.Threading.Thread.Sleep(100);
                }
                // Wakes the sleeping timer thread. The ThreadInterruptedException it raises is
                // caught and ignored, so the timer ends without resetting anything. If the timer
                // has already finished, the interrupt has no effect.
                thread.Interrupt();
                Log.Information("Unlock training finished");
                return Ok();
            }

            return NotFound();
        }

        /// <summary>
        /// Same flow as TrainUnlock, driven by LockTrainTime. Both flows share the single
        /// PauseLocking flag.
        /// </summary>
        [HttpGet]
        public async System.Threading.Tasks.Task<IHttpActionResult> TrainLock()
        {
            if (Manager.Instance.UserConnected)
            {
                Log.Information("Starting lock training...");
                Manager.Instance.PauseLocking = true;
                Manager.Instance.LockTrainTime = 20;
                var thread = new System.Threading.Thread(() =>
                {
                    try
                    {
                        Log.Information("Starting lock training recovery timer...");
                        System.Threading.Thread.Sleep(120000);
                        if (Manager.Instance.LockTrainTime != 0)
                        {
                            Manager.Instance.LockTrainTime = 0;
                            Manager.Instance.PauseLocking = false;
                            Log.Information("Lock training not completed, state reset");
                        }
                    }
                    catch (System.Threading.ThreadInterruptedException) { }
                });
                thread.Start();
                while (Manager.Instance.LockTrainTime != 0)
                {
                    System.Threading.Thread.Sleep(100);
                }
                thread.Interrupt();
                Log.Information("Lock training finished");
                return Ok();
            }

            return NotFound();
        }

        /// <summary>
        /// Clears both counters and resumes locking. Whichever TrainLock or TrainUnlock request is
        /// waiting sees 0 on its next poll and returns 200.
        /// </summary>
        [HttpGet]
        public async System.Threading.Tasks.Task<IHttpActionResult> TrainComplete()
        {
            Manager.Instance.LockTrainTime = 0;
            Manager.Instance.UnlockTrainTime = 0;
            Manager.Instance.PauseLocking = false;
            Log.Information("Training complete");
            return Ok();
        }

        /// <summary>
        /// Looks up credentials by the PIN and tries them in the order returned. The first
        /// credential that ConnectCredential accepts ends the loop with 200. A null response, a
        /// null list, an empty list or all attempts failing give 404.
        /// </summary>
        [HttpGet]
        public async System.Threading.Tasks.Task<IHttpActionResult> ConnectUser(string pin)
        {
            Log.Information("Manually connecting user...");

            var response = Manager.Instance.CredentialsManager.FindCredentialsForControllers(pin);

            if (response != null && response.Credentials != null)
            {
                foreach(var credential in response.Credentials)
                {
                    if (Manager.Instance.ConnectCredential(credential.CredentialID, credential.DeviceID, credential.UserID))
                    {
                        return Ok();
                    }
                }
            }
            return NotFound();  
        }

        /// <summary>
        /// Identical to ConnectUser except that the credentials come from the smart-card lookup.
        /// </summary>
        [HttpGet]
        public async System.Threading.Tasks.Task<IHttpActionResult> ConnectUserSmartCard(string pin)
        {
            Log.Information("Manually connecting user...");

            var response = Manager.Instance.CredentialsManager.FindCredentialsSmartCard(pin);

            if (response != null && response.Credentials != null)
            {
                foreach (var credential in response.Credentials)
                {
                    if (Manager.Instance.ConnectCredential(credential.CredentialID, credential.DeviceID, credential.UserID))
                    {
                        return Ok();
                    }
                }
            }
            return NotFound();
        }

        /// <summary>
        /// The id must be a GUID string; Guid.Parse throws on any other format before the lookup
        /// runs. After that, it tries each credential in turn, as ConnectUser does.
        /// </summary>
        [HttpGet]
        public async System.Threading.Tasks.Task<IHttpActionResult> ConnectUserWithOTP(string id, string code)
        {
            var response = Manager.Instance.CredentialsManager.FindCredentialsByOTPCode(false, Guid.Parse(id), code);

            if (response != null && response.Credentials != null)
            {
                foreach (var credential in response.Credentials)
                {
                    if (Manager.Instance.ConnectCredential(credential.CredentialID, credential.DeviceID, credential.UserID))
                    {
                        return Ok();
                    }
                }
            }
            return NotFound();
        }

        /// <summary>
        /// Checks run in order, and the first failure decides the status: no connected user gives
        /// 404; an empty name or email gives 400; a DTO for another user gives 400; a badly formed
        /// email gives 400. In enterprise mode, a hub that is not connected gives 500. Only after
        /// all of these does the database read happen.
        /// </summary>
        [HttpPut]
        public async System.Threading.Tasks.Task<IHttpActionResult> UpdateUser([FromBody] UpdateUserDto dto)
        {
            if (Manager.Instance.CurrentUser == null)
            {
                return NotFound();
            }
            else if (string.IsNullOrEmpty(dto.Name) || string.IsNullOrEmpty(dto.Email))
            {
                return BadRequest();
            }
            else if (Manager.Instance.CurrentUser.UserID != dto.UserID)
            {
                return BadRequest();
            }
            else if (!Helpers.IsValidEmail(dto.Email))
            {
                return BadRequest();
            }
            else if(Manager.Instance.CurrentSettings.IsEnterprise && Manager.Instance.Server.HubInfo.Status != ServerStatus.Connected)
            {
                return InternalServerError();
            }
            var user = await Manager.Instance.DBAccessSecure.GetUserAsync(x => x.ID == dto.UserID);
            if (user == null)
            {
                return NotFound();
            }

            user.Name = string.IsNullOrEmpty(dto.Name) ? user.Name : dto.Name;
            user.Email = string.IsNullOrEmpty(dto.Email) ? user.Email : dto.Email;
            // An empty Phone or EmployeeId keeps the stored value, so these fields can be changed
            // through this call but never cleared.
            user.Phone = string.IsNullOrEmpty(dto.Phone) ? user.Phone : dto.Phone;
            user.EmployeeId = string.IsNullOrEmpty(dto.EmployeeId) ? user.EmployeeId : dto.EmployeeId;

            // The hub update runs before any local write and is awaited synchronously through
            // Result. If the hub rejects it, the call returns 409, and the changes made to the
            // loaded user above are never saved locally.
            if(Manager.Instance.CurrentSettings.IsEnterprise && !Manager.Instance.Server.PutUser(user).Result)
            {
                return Conflict();
            }

            // Copies the new values onto the in-memory connected user, so later GetCurrentUser
            // calls show them without reloading. Phone is not copied here.
            Manager.Instance.CurrentUser.Email = user.Email;
            Manager.Instance.CurrentUser.EmployeeId = user.EmployeeId;
            Manager.Instance.CurrentUser.UserName = user.Name;
            await Manager.Instance.DBAccessSecure.UpdateUserAsync(user);
            Log.Information("Updated user profile");

            return Ok();
        }

        /// <summary>
        /// An empty PIN gives 401 before any check. A PIN or OTP code that VerifyPinOrOtpCode
        /// accepts returns the connected user's token, and a rejected one gives 404.
        /// </summary>
        [HttpGet]
        public async System.Threading.Tasks.Task<IHttpActionResult> VerifyPin(string pin, string token = null)
        {
            if (string.IsNullOrEmpty(pin))
            {
                return Unauthorized();
            }

            if(Manager.Instance.VerifyPinOrOtpCode(pin))
            {
                return Ok(Manager.Instance.CurrentUser.Token);
            }

            return NotFound();
        }

        /// <summary>
        /// Reports counts rather than scan state: the number of BLE adapters, 0 when the NFC reader
        /// is Idle and 1 in any other reader state, and 1 when a fingerprint capture object exists,
        /// otherwise 0.
        /// </summary>
        [HttpGet]
        public async System.Threading.Tasks.Task<IHttpActionResult> IsScanning()
        {
            var results = new
            {
                BluetoothAdapters = Manager.Instance.BLEAdaptersList.Count(),
                NFCReaderState = Manager.Instance.NFC.CurrentReaderState == NFCReaderState.Idle ? 0 : 1,
                FingerPrintAdapters = Manager.Instance.fingerCapture != null ? 1 : 0
            };
            return Ok(results);
        }

        /// <summary>
        /// Returns the hub connection status and the last sync time held in HubInfo, without
        /// contacting the hub.
        /// </summary>
        [HttpGet]
        public async System.Threading.Tasks.Task<IHttpActionResult> GetServerStatus(string token = null)
        {
            var status = new
            {
                Status = Manager.Instance.Server.HubInfo.Status,
                Synced = Manager.Instance.Server.HubInfo.LastSynced,
            };
            return Ok(status);
        }

        /// <summary>
        /// The source is compared in lowercase, so "Password-Manager" also selects the reduced
        /// field set. Any other source, or none, returns the full set. With no connected user, the
        /// result is 404.
        /// </summary>
        [HttpGet]
        public async System.Threading.Tasks.Task<IHttpActionResult> GetCurrentUser(string source = null, string token = null)
        {
            var user = Manager.Instance.CurrentUser;
            if (user != null)
            {
                if (!string.IsNullOrEmpty(source) && source.ToLower() == "password-manager")
                {
                    return Ok(new
                    {
                        UserId = user.UserID,
                        UserName = user.UserName,
                        DeviceType = user.DeviceType,
                        SerialNumber = user.SerialNumber,
                        IsOTP = user.IsOTP,
                        Email = user.Email,
                        Serial = user.Serial
                    });
                }
                else
                {
                    return Ok(new
                    {
                        Serial = user.Serial,
                        UserId = user.UserID,
                        DeviceId = user.DeviceID,
                        CredentialId = user.CredentialID,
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
                    });
                }
            }

            return NotFound();
        }

        /// <summary>
        /// Same check as VerifyPin, but a rejected PIN gives 401 instead of 404.
        /// </summary>
        [HttpGet]
        public async System.Threading.Tasks.Task<IHttpActionResult> GetUserToken(string pin, int sessionID, string username)
        {
            if (string.IsNullOrEmpty(pin))
            {
                return Unauthorized();
            }

            if (Manager.Instance.VerifyPinOrOtpCode(pin))
            {
                return Ok(Manager.Instance.CurrentUser.Token);
            }

            return Unauthorized();
        }

        /// <summary>
        /// The token is compared only when one is supplied; a null token returns 200 without any
        /// comparison. A supplied token must parse as a GUID, or Guid.Parse throws.
        /// </summary>
        [HttpGet]
        public async System.Threading.Tasks.Task<IHttpActionResult> VerifyUserToken(string token = null)
        {
            var currentToken = Manager.Instance.CurrentUser.Token;
            if (token != null && Manager.Instance.CurrentUser.Token != Guid.Parse(token))
            {
                return Unauthorized();
            }
            return Ok();
        }

        /// <summary>
        /// Returns a snapshot of the settings record and then five live values from Manager.
        /// Property names mostly match the settings fields, but AllowFWUpdates is read from
        /// AllowFirmwareUpdate, so clients must use the response name.
        /// </summary>
        [HttpGet]
        public async System.Threading.Tasks.Task<IHttpActionResult> GetUserSettings(string token = null)
        {
            return Ok(new
            {   
                AdPasswordExpiryDays = Manager.Instance.CurrentSettings.AdPasswordExpiryDays,
                AdPasswordExpiryDaysPolicy = Manager.Instance.CurrentSettings.AdPasswordExpiryDaysPolicy,
                AccessLockThreshold = Manager.Instance.CurrentSettings.AccessLockThreshold,
                AccessLockThresholdPolicy = Manager.Instance.CurrentSettings.AccessLockThresholdPolicy,
                AccessLockDuration = Manager.Instance.CurrentSettings.AccessLockDuration,
                AccessLockDurationPolicy = Manager.Instance.CurrentSettings.AccessLockDurationPolicy,
                AccessLockClearOnReboot = Manager.Instance.CurrentSettings.AccessLockClearOnReboot,
                AccessLockClearOnRebootPolicy = Manager.Instance.CurrentSettings.AccessLockClearOnRebootPolicy,
                AccessLockState = Manager.Instance.CurrentSettings.AccessLockState,
                AccessLockStartTime = Manager.Instance.CurrentSettings.AccessLockStartTime,
                AccessLockEndTime = Manager.Instance.CurrentSettings.AccessLockEndTime,
                AccessLockCountsLeft = Manager.Instance.CurrentSettings.AccessLockCountsLeft,
                AllowFWUpdates = Manager.Instance.CurrentSettings.AllowFirmwareUpdate,
                AllowSecureKeyExchange = Manager.Instance.CurrentSettings.AllowSecureKeyExchange,
                AllowSecureKeyExchangePolicy = Manager.Instance.CurrentSettings.AllowSecureKeyExchangePolicy,
                AllowUserSwitching = Manager.Instance.CurrentSettings.AllowUserSwitching,
                AllowUserSwitchingPolicy = Manager.Instance.CurrentSettings.AllowUserSwitchingPolicy,
                AppLaunchMethod = Manager.Instance.CurrentSettings.AppLaunchMethod,
                AppLaunchMethodPolicy = Manager.Instance.CurrentSettings.AppLaunchMethodPolicy,
                AuthenticatorTypes = Manager.Instance.CurrentSettings.AuthenticatorTypes,
                ButtonLockMethod = Manager.Instance.CurrentSettings.ButtonLockMethod,
                ButtonLockMethodPolicy = Manager.Instance.CurrentSettings.ButtonLockMethodPolicy,
                CredentialRegistrationEnabled = Manager.Instance.CurrentSettings.CredentialRegistrationEnabled,
                CurrentVersion = Manager.Instance.CurrentSettings.CurrentVersion,
                DefaultAuthenticator = Manager.Instance.CurrentSettings.DefaultAuthenticator,
                DefaultAuthenticatorPolicy = Manager.Instance.CurrentSettings.DefaultAuthenticatorPolicy,
                DeviceRegistrationEnabled = Manager.Instance.CurrentSettings.DeviceRegistrationEnabled,
                DeviceVisibilityTimeout = Manager.Instance.CurrentSettings.DeviceVisibilityTimeout,
                DeviceVisibilityTimeoutPolicy = Manager.Instance.CurrentSettings.DeviceVisibilityTimeoutPolicy,
                HideDefaultOSLogin = Manager.Instance.CurrentSettings.HideDefaultOSLogin,
                HideDefaultOSLoginPolicy = Manager.Instance.CurrentSettings.HideDefaultOSLoginPolicy,
                InactivityLockMethod = Manager.Instance.CurrentSettings.InactivityLockMethod,
                InactivityLockMethodPolicy = Manager.Instance.CurrentSettings.InactivityLockMethodPolicy,
                InactivityLockTimeout = Manager.Instance.CurrentSettings.InactivityLockTimeout,
                InactivityLockTimeoutPolicy = Manager.Instance.CurrentSettings.InactivityLockTimeoutPolicy,
                IsEnterprise = Manager.Instance.CurrentSettings.IsEnterprise,
                IsOnlineModePolicy = Manager.Instance.CurrentSettings.IsOnlineModePolicy,
                LockSensitivity = Manager.Instance.CurrentSettings.LockSensitivity,
                LockSensitivityPolicy = Manager.Instance.CurrentSettings.LockSensitivityPolicy,
                LoginMethod = Manager.Instance.CurrentSettings.LoginMethod,
                LoginMethodPolicy = Manager.Instance.CurrentSettings.LoginMethodPolicy,
                LockDelay = Manager.Instance.CurrentSettings.LockDelay,
                LockDelayPolicy = Manager.Instance.CurrentSettings.LockDelayPolicy,
                LockRange = Manager.Instance.CurrentSettings.LockRange,
                LockRangePolicy = Manager.Instance.CurrentSettings.LockRangePolicy,
                LocalAuthenticator = Manager.Instance.CurrentSettings.LocalAuthenticator,
                LocalAuthenticatorPolicy = Manager.Instance.CurrentSettings.LocalAuthenticatorPolicy,
                MotionLockSensitivity = Manager.Instance.CurrentSettings.MotionLockSensitivity,
                MotionLockSensitivityPolicy = Manager.Instance.CurrentSettings.MotionLockSensitivityPolicy,
                OffHoursLoginMethod = Manager.Instance.CurrentSettings.OffHoursLoginMethod,
                OffHoursLoginMethodPolicy = Manager.Instance.CurrentSettings.OffHoursLoginMethodPolicy,
                NotificationsEnabled = Manager.Instance.CurrentSettings.NotificationsEnabled,
                NotificationsEnabledPolicy = Manager.Instance.CurrentSettings.NotificationsEnabledPolicy,
                OverrideRegistry = Manager.Instance.CurrentSettings.OverrideRegistry,
                OverrideRegistryEnabled = Manager.Instance.CurrentSettings.OverrideRegistryEnabled,
                PINRequiredTimeout = Manager.Instance.CurrentSettings.PINRequiredTimeout,
                PINRequiredTimeoutPolicy = Manager.Instance.CurrentSettings.PINRequiredTimeoutPolicy,
                PreventTimeout = Manager.Instance.CurrentSettings.PreventTimeout,
                PreventTimeoutPolicy = Manager.Instance.CurrentSettings.PreventTimeoutPolicy,
                ProximityLockMethod = Manager.Instance.CurrentSettings.ProximityLockMethod,
                ProximityLockMethodPolicy = Manager.Instance.CurrentSettings.ProximityLockMethodPolicy,
                QuickReturnTimeout = Manager.Instance.CurrentSettings.QuickReturnTimeout,
                QuickReturnTimeoutPolicy = Manager.Instance.CurrentSettings.QuickReturnTimeoutPolicy,
                RemoteDisconnect = Manager.Instance.CurrentSettings.RemoteDisconnect,
                RemoteDisconnectPolicy = Manager.Instance.CurrentSettings.RemoteDisconnectPolicy,
                RequirePassword = Manager.Instance.CurrentSettings.RequirePassword,
                RequirePasswordPolicy = Manager.Instance.CurrentSettings.RequirePasswordPolicy,
                SetRangeEnabled = Manager.Instance.CurrentSettings.SetRangeEnabled,
                UnlockSensitivity = Manager.Instance.CurrentSettings.UnlockSensitivity,
                UnlockSensitiviyPolicy = Manager.Instance.CurrentSettings.UnlockSensitiviyPolicy,
                UnlockDelay = Manager.Instance.CurrentSettings.UnlockDelay,
                UnlockDelayPolicy = Manager.Instance.CurrentSettings.UnlockDelayPolicy,
                UserRegistrationEnabled = Manager.Instance.CurrentSettings.UserRegistrationEnabled,
                Sensitivity = Manager.Instance.CurrentSettings.Sensitivity,
                SensitivityPolicy = Manager.Instance.CurrentSettings.SensitivityPolicy,
                ShowConnectUser = Manager.Instance.CurrentSettings.ShowConnectUser,
                ShowConnectUserPolicy = Manager.Instance.CurrentSettings.ShowConnectUserPolicy,
                ServerAddress = Manager.Instance.CurrentSettings.ServerAddress,
                ServerPort = Manager.Instance.CurrentSettings.ServerPort,
                UnlockRange = Manager.Instance.CurrentSettings.UnlockRange,
                UnlockRangePolicy = Manager.Instance.CurrentSettings.UnlockRangePolicy,
                AllowUserProfileUpdate = Manager.Instance.CurrentSettings.AllowUserProfileUpdate,
                AllowUserProfileUpdatePolicy = Manager.Instance.CurrentSettings.AllowUserProfileUpdatePolicy,
                CanAddMultipleTokens = Manager.Instance.CurrentSettings.CanAddMultipleTokens,
                CanAddMultipleTokensPolicy = Manager.Instance.CurrentSettings.CanAddMultipleTokensPolicy,

                LastLockTime = Manager.Instance.LastLockTime,
                LastUnlockTime = Manager.Instance.LastUnlockTime,
                IsOnlineMode = Manager.Instance.IsOnlineMode,
                ActiveLoginMethod = Manager.Instance.ActiveLoginMethod,
                DefaultLogin = Manager.Instance.DefaultLogin,
            });
        }

        /// <summary>
        /// Sets one settings property by name from a string value and then saves the whole settings
        /// record. Every exception thrown on the way, including a parse failure, an unknown name or
        /// an index out of range, is turned into 404.
        /// </summary>
        [HttpPut]
        public async System.Threading.Tasks.Task<IHttpActionResult> SetUserSetting([FromBody] SetUserSettingDto setting)
        {
            try
            {
                // Server address and port are written together to the registry, so each branch
                // pairs the new value with the current other half. The database is then reset, and
                // the call returns before the generic setter and the settings save.
                if (setting.Name == "ServerAddress")
                {
                    Manager.Instance.Native.SaveServerAddressInRegistry(setting.Value, Manager.Instance.CurrentSettings.ServerPort.ToString());
                    Manager.Instance.ResetDatabase();
                    return Ok();
                }
                else if (setting.Name == "ServerPort")
                {
                    Manager.Instance.Native.SaveServerAddressInRegistry(Manager.Instance.CurrentSettings.ServerAddress, setting.Value);
                    Manager.Instance.ResetDatabase();
                    return Ok();
                }
                // The range value is an index into LOCK_SENSITIVITY. For example, "2" sets
                // LockRange to 2 and LockSensitivity to LOCK_SENSITIVITY[2]. Execution then
                // continues into the generic setter, which assigns LockRange again from the same
                // value.
                if (setting.Name == "LockRange")
                {
                    int index = int.Parse(setting.Value);
                    Manager.Instance.CurrentSettings.LockRange = index;
                    Manager.Instance.CurrentSettings.LockSensitivity = Manager.Instance.LOCK_SENSITIVITY[index];
                }
                // Mirrors LockRange, using UNLOCK_SENSITIVITY to fill UnlockSensitivity.
                if (setting.Name == "UnlockRange")
                {
                    int index = int.Parse(setting.Value);
                    Manager.Instance.CurrentSettings.UnlockRange = index;
                    Manager.Instance.CurrentSettings.UnlockSensitivity = Manager.Instance.UNLOCK_SENSITIVITY[index];
                }
                // The name must match a public GKSettings property exactly; otherwise GetProperty
                // returns null and the following access throws, which ends in 404. The property's
                // type decides how the string is parsed.
                var type = typeof(GKSettings).GetProperty(setting.Name).PropertyType;
                if (type == typeof(string))
                {
                    typeof(GKSettings).GetProperty(setting.Name).SetValue(Manager.Instance.CurrentSettings, setting.Value, null);
                }
                else if (type == typeof(int))
                {
                    typeof(GKSettings).GetProperty(setting.Name).SetValue(Manager.Instance.CurrentSettings, int.Parse(setting.Value), null);
                }
                else if (type.IsEnum)
                {
                    // Enum properties take the value as the enum's integer form, so "1" works here
                    // but a member name does not parse.
                    typeof(GKSettings).GetProperty(setting.Name).SetValue(Manager.Instance.CurrentSettings, int.Parse(setting.Value), null);
                }
                else if (type == typeof(double))
                {
                    // Parsed with the invariant culture, so decimals use a dot: "0.5" parses on
                    // every machine, while "0,5" does not.
                    typeof(GKSettings).GetProperty(setting.Name).SetValue(Manager.Instance.CurrentSettings, double.Parse(setting.Value, System.Globalization.CultureInfo.InvariantCulture), null);
                }
                else if (type == typeof(bool))
                {
                    // bool.Parse accepts "true" or "false" in any letter case, and anything else
                    // throws.
                    typeof(GKSettings).GetProperty(setting.Name).SetValue(Manager.Instance.CurrentSettings, bool.Parse(setting.Value), null);
                }
                else
                {
                    throw new Exception("Invalid type");
                }
                // After the generic set, the value is clamped to 0, 1 or 2, so "5" is stored as 0.
                // The clamped value is then passed to SetHideDefaultOSLogin, which applies it.
                if (setting.Name == "HideDefaultOSLogin")
                {
                    var value = int.Parse(setting.Value);
                    Manager.Instance.CurrentSettings.HideDefaultOSLogin = value == 0 || value == 1 || value == 2 ? value : 0;
                    Manager.Instance.SetHideDefaultOSLogin(Manager.Instance.CurrentSettings.HideDefaultOSLogin);
                }
                // Saves the whole settings record, not just the changed field. Because this save
                // sits inside the try, a failed save still leaves the in-memory value changed
                // while the client gets 404.
                await Manager.Instance.DBAccessSecure.UpdateAsync(Manager.Instance.CurrentSettings);
                return Ok();
            }
            catch (Exception)
            {
                return NotFound();
            }
        }

        /// <summary>
        /// Records a credential-used event for the credential GUID. With no computerName it is a
        /// local event; otherwise it is recorded as a remote event tagged with that name.
        /// UseAppCredential follows the same pattern with the app-registration event.
        /// </summary>
        [HttpPut]
        public async System.Threading.Tasks.Task<IHttpActionResult> UseCredential(string id, string userID = null, string computerName = null, string token = null)
        {
            if (computerName == null)
            {
                Manager.Instance.DepositEventManager.DepositEvent(EventType.CredentialUsed, Guid.Parse(id));
            }
            else
            {
                Manager.Instance.DepositEventManager.DepositRemoteEvent(EventType.CredentialUsed, Guid.Parse(id), computerName);
            }

            return Ok();
        }

        [HttpPut]
        public async System.Threading.Tasks.Task<IHttpActionResult> UseAppCredential(string id, string userID = null, string computerName = null, string token = null)
        {
            if (computerName == null)
            {
                Manager.Instance.DepositEventManager.DepositEvent(EventType.AppRegistrationUsed, Guid.Parse(id));
            }
            else
            {
                Manager.Instance.DepositEventManager.DepositRemoteEvent(EventType.AppRegistrationUsed, Guid.Parse(id), computerName);
            }

            return Ok();
        }

        /// <summary>
        /// The integer is cast straight to EventType with no range check, so callers must send the
        /// enum's numeric value.
        /// </summary>
        [HttpPut]
        public async System.Threading.Tasks.Task<IHttpActionResult> LogEvent(int id, string computerName = null, string token = null)
        {
            if (computerName == null)
            {
                Manager.Instance.DepositEventManager.DepositEvent((EventType)id);
            }
            else
            {
                Manager.Instance.DepositEventManager.DepositRemoteEvent((EventType)id, computerName);
            }

            return Ok();
        }

        /// <summary>
        /// Hashes the code and looks up the user whose stored recovery hash matches. That user's
        /// credentials are decrypted and written as CSV to a fixed file, and the response returns
        /// the file path. An empty code or no matching user gives 404; a write failure gives 500.
        /// </summary>
        [HttpGet]
        public async System.Threading.Tasks.Task<IHttpActionResult> RecoverCredentials(string code)
        {
            if (string.IsNullOrEmpty(code))
            {
                return NotFound();
            }

            // Uses the same SHA-256 over UTF-8 text as RecoveryCode. The code must therefore be
            // sent exactly as issued, in lowercase, or the hashes differ.
            var recoveryHash = new SHA256CryptoServiceProvider();
            var bytes = recoveryHash.ComputeHash(Encoding.UTF8.GetBytes(code));
            var user = await Manager.Instance.DBAccessSecure.GetUserWithRecoveryCodeAsync(bytes, true);
            if (user == null)
            {
                return NotFound();
            }

            var file = "";
            // On macOS the file goes to the Desktop. Elsewhere it goes to the root of the drive
            // that holds the system folder; for example, a system folder of C:\Windows\System32
            // gives C:\GateKeeper_Credentials_Recovery.csv.
            if (Manager.Instance.Native.OSType == OSType.MacOS)
            {
                file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "GateKeeper_Credentials_Recovery.csv");
            } else
            {
                file = Path.Combine(Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.System)), "GateKeeper_Credentials_Recovery.csv");
            }
            // The header row comes first, so each credential line below follows the order type,
            // domain, username, password, data.
            var data = new System.Collections.Generic.List<string>
            {
                "type,domain,username,password,data",
            };
            foreach(var credential in user.Credentials)
            {
                // A missing secret or password becomes an empty field, and only non-null values
                // are passed to Native.Decrypt.
                var decryptedData = credential.Secret == null ? "" : Manager.Instance.Native.Decrypt(credential.Secret);
                var decryptedPassword = credential.Password == null ? "" : Manager.Instance.Native.Decrypt(credential.Password);
                var username = string.IsNullOrEmpty(credential.Username) ? "" : credential.Username;
                var domain = string.IsNullOrEmpty(credential.Domain) ? "" : credential.Domain;
                data.Add(Helpers.GetDisplayName(credential.Type) + "," + domain + "," + username + "," + decryptedPassword + "," + decryptedData);
            }
            try
            {
                // WriteAllLines replaces any earlier file at the same path.
                File.WriteAllLines(file, data);
                Log.Information("Saved recovery credentials to " + file);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error saving recovery credentials");
                return InternalServerError();
            }
            return Ok(new { File = file });
        }
        /// <summary>
        /// Requires a PIN or OTP code that VerifyPinOrOtpCode accepts; otherwise it returns 401. It
        /// issues a fresh eight-character code, stores only its SHA-256 hash and returns the plain
        /// code in this one response. The new hash replaces any previous one, so an older code no
        /// longer matches.
        /// </summary>
        [HttpGet]
        public async System.Threading.Tasks.Task<IHttpActionResult> RecoveryCode(string pin)
        {
            if (string.IsNullOrEmpty(pin))
            {
                return Unauthorized();
            }

            if (!Manager.Instance.VerifyPinOrOtpCode(pin))
            {
                return Unauthorized();
            }

            var rand = RandomNumberGenerator.Create();
            // Picks eight characters from a 36-character alphabet of lowercase letters and digits.
            // That gives 36^8, or 2,821,109,907,456, possible codes.
            var recoveryCode = new string(Enumerable.Repeat("abcdefghijklmnopqrstuvwxyz0123456789", 8).Select(s => s[SecureRandomIndex(rand, s.Length)]).ToArray());

            var recoveryHash = new SHA256CryptoServiceProvider();
            var bytes = recoveryHash.ComputeHash(Encoding.UTF8.GetBytes(recoveryCode));
            var user = await Manager.Instance.DBAccessSecure.GetUserAsync(x => x.ID == Manager.Instance.CurrentUser.UserID);
            if (user == null)
            {
                return NotFound();
            }

            // In enterprise mode the hub must accept the new hash first. If it does not, the call
            // returns 503 and the local hash stays unchanged, so the old code keeps working.
            if(Manager.Instance.CurrentSettings.IsEnterprise && !Manager.Instance.Server.PutRecoveryCode(user.ID, bytes).Result)
            {
                return StatusCode(HttpStatusCode.ServiceUnavailable);
            }

            user.RecoveryHash = bytes;

            await Manager.Instance.DBAccessSecure.UpdateUserAsync(user);
            Log.Information("New recovery code generated for user");
            return Ok(new { RecoveryCode = recoveryCode });
        }

        /// <summary>
        /// Returns a uniform index in the range 0 to max-1 from random bytes. max must be positive,
        /// because a max of 0 makes the modulo divide by zero.
        /// </summary>
        private static int SecureRandomIndex(RandomNumberGenerator rng, int max)
        {
            var buffer = new byte[4];
            // limit is the largest multiple of max that fits in a uint, and values at or above it
            // are drawn again. For max 36, uint.MaxValue % 36 is 3, so limit is 4294967292. Only
            // the top four values are rejected, and each residue from 0 to 35 is then equally
            // likely.
            uint limit = uint.MaxValue - (uint.MaxValue % (uint)max);
            uint value;
            do
            {
                rng.GetBytes(buffer);
                value = BitConverter.ToUInt32(buffer, 0);
            } while (value >= limit);
            return (int)(value % (uint)max);
        }

        [HttpGet]
        public async System.Threading.Tasks.Task<IHttpActionResult> LaunchRangeSetup()
        {
            if (Manager.Instance.Native.LaunchRangeSetup())
            {
                return Ok();
            }

            return NotFound();
        }

        /// <summary>
        /// Needs a connected user, or it returns 404. The code is validated against that user's ID,
        /// and a rejected code also gives 404.
        /// </summary>
        [HttpGet]
        public async System.Threading.Tasks.Task<IHttpActionResult> ValidateOTP(string code)
        {
            if (Manager.Instance.CurrentUser == null)
            {
                return NotFound();
            }

            if (Manager.Instance.ValidateOTP(Manager.Instance.CurrentUser.UserID, code))
            {
                return Ok();
            }

            return NotFound();
        }

        /// <summary>
        /// Each rules column is a comma-separated list that is split into an array. An empty column
        /// becomes an array with one empty string, not an empty array.
        /// </summary>
        [HttpGet]
        public async System.Threading.Tasks.Task<IHttpActionResult> PasswordManagerRules()
        {
            var result = await Manager.Instance.DBAccessSecure.SingleAsync<GKPwdMgrRules>();
            return Ok(new
            {
                UsernameMatchers = result.UsernameMatchers.Split(','),
                UsernameExceptions = result.UsernameExceptions.Split(','),
                PasswordMatchers = result.PasswordMatchers.Split(','),
                PasswordExceptions = result.PasswordExceptions.Split(','),
                OtpMatchers = result.OtpMatchers.Split(','),
                OtpExceptions = result.OtpExceptions.Split(','),
                ExcludeURLs = result.ExcludeURLs.Split(',')
            });
        }

        /// <summary>
        /// The email is logged when no user matches, and the client then gets 404.
        /// </summary>
        [HttpGet]
        public async System.Threading.Tasks.Task<IHttpActionResult> FindUserByEmail(string email)
        {
            var user = Manager.Instance.FindUserByEmail(email);
            if (user == null)
            {
                Log.Information("Could not find user with email: " + email);
                return NotFound();
            }
            return Ok(user);
        }

        /// <summary>
        /// Only "true", in any letter case, sets the user active; "True" gives true, while "yes" or
        /// "1" gives false.
        /// </summary>
        [HttpPut]
        public async System.Threading.Tasks.Task<IHttpActionResult> SetUserActive(string userActive)
        {
            Manager.Instance.SetUserActive(userActive.ToLower() == "true");
            return Ok();
        }

        /// <summary>
        /// Returns the connected user's HubIdpSessionId, or 404 when no user is connected.
        /// </summary>
        [HttpGet]
        public async System.Threading.Tasks.Task<IHttpActionResult> GetIdpSessionCode()
        {
            if (Manager.Instance.CurrentUser != null)
            {
                return Ok(Manager.Instance.CurrentUser.HubIdpSessionId);
            }
            return NotFound();
        }

        /// <summary>
        /// The app name is lowercased and checked for two substrings in turn. A name containing
        /// both gets the second check's event type, because that check runs last. Names matching
        /// neither keep the generic add-on event.
        /// </summary>
        [HttpPut]
        public async System.Threading.Tasks.Task<IHttpActionResult> LaunchedAddOnApp(string appName, string userID = null, string computerName = null, string token = null)
        {
            var eventType = EventType.AddOnAppLaunched;
            if (appName.ToLower().Contains("okta"))
            {
                eventType = EventType.OktaAppLaunched;
            }
            if (appName.ToLower().Contains("rdp"))
            {
                eventType = EventType.RDPAppLaunched;
            }

            // Only a local generic add-on event carries the app name in its log data. Local events
            // of the other two types, and every remote event, are recorded without the name.
            if(computerName == null)
            {
                if(eventType == EventType.AddOnAppLaunched)
                {
                    Manager.Instance.DepositEventManager.DepositEvent(eventType, new LogDataObject() { Message = appName });
                }
                else
                {
                    Manager.Instance.DepositEventManager.DepositEvent(eventType);
                }
            }
            else
            {
                Manager.Instance.DepositEventManager.DepositRemoteEvent(eventType, computerName);
            }

            return Ok();
        }
    }
}
