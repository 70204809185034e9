/*
 * Handles device requests, either for the connected user or for a caller that supplies a user ID
 * (the "ViaCP" handlers). The requests list, register, re-PIN and delete tokens, discover nearby
 * BLE and NFC tokens, ping a token and check token ownership. Each handler reads shared services
 * through the app context and reports problems as a Result carrying an HTTP status; most of them
 * also catch exceptions, log only the message and return 500. Writes follow a fixed order: in
 * enterprise mode the hub server is updated first, and a server failure returns 503 before the
 * local database is touched; then the local database is written and an audit event is deposited.
 * PINs are stored only as hashes, and each PIN's expiry comes from the PIN settings'
 * ResetRequiredDays.
 */
using GateKeeper.BLE;
using GateKeeper.Common;
using GateKeeper.DBSecure;
using GateKeeper.DBSecure.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace GateKeeper.Core
{
    /// <summary>
    /// Holds no state of its own beyond the context, so one instance can serve every request as
    /// long as the context does.
    /// </summary>
    public class UserDevicesManager
    {
        /// <summary>
        /// Source of every service and setting used below; it is read on each access, never cached.
        /// </summary>
        private readonly IAppContext _context;

        public UserDevicesManager(IAppContext context)
        {
            _context = context;
        }

        /// <summary>
        /// These properties re-read the context on every use, so a settings object or connected
        /// user swapped in the context is seen by the next call without rebuilding this manager.
        /// </summary>
        private DBAccessSecure DBAccessSecure => _context.DBAccessSecure;
        private GKSettings CurrentSettings => _context.CurrentSettings;
        private GKPinSettings CurrentPinSettings => _context.CurrentPinSettings;
        private ConnectedUser CurrentUser => _context.CurrentUser;
        private DepositEventManager DepositEventManager => _context.DepositEventManager;
        private SecurityManager SecurityManager => _context.SecurityManager;
        private HubAccess.ServerSync Server => _context.Server;
        private BLEManager BLEManager => _context.BLEManager;
        private NFCManager NFCManager => _context.NFCManager;


        /// <summary>
        /// Builds the device list for the connected user and reports whether each device has a
        /// secure key as a boolean, without returning the key bytes.
        /// </summary>
        internal async Task<Result<List<Device>>> ReqHandler_GetAllDevices()
        {
            try
            {
                var connectedUser = CurrentUser;
                // No connected session is reported as 404, not 401, and the same applies in every
                // handler that needs a current user.
                if (connectedUser == null)
                {
                    return Result<List<Device>>.Fail("User not connected", HttpStatusCode.NotFound);
                }
                // includeDevices is requested because the projection below walks user.Devices.
                var user = await DBAccessSecure.GetUserAsync(x => x.ID == connectedUser.UserID, includeDevices: true);
                if (user == null)
                {
                    return Result<List<Device>>.Fail("User not found", HttpStatusCode.NotFound);
                }
                // Secured is derived only from SecureKey being non-null; registration stores null
                // for an empty key string, so such devices show as unsecured.
                return Result<List<Device>>.Success(user.Devices.Select(x => new Device()
                {
                    ID = x.ID,
                    DeviceID = x.DeviceID,
                    Type = x.Type,
                    SerialNumber = x.SerialNumber,
                    Battery = x.Battery,
                    Secured = x.SecureKey != null,
                    FirmwareVersion = x.FirmwareVersion,
                    PINExpireTime = x.PINExpireTime,
                    PINResetTime = x.PINResetTime,
                }
                ).ToList());
            }
            catch (Exception ex)
            {
                LogHelper.Error(ex.Message);
                return Result<List<Device>>.Fail("Failed to find devices", HttpStatusCode.InternalServerError);
            }
        }
        /// <summary>
        /// Deletes one of the connected user's devices, syncs the deletion to the hub in enterprise
        /// mode and locks the session if the session's own token was removed.
        /// </summary>
        internal async Task<Result> ReqHandler_DeleteDevice(string id)
        {
            try
            {
                var currentUser = CurrentUser;
                if (currentUser == null)
                {
                    return Result.Fail("User not connected", HttpStatusCode.NotFound);
                }
                if (!Guid.TryParse(id, out var devId))
                {
                    return Result.Fail("Invalid device ID", HttpStatusCode.BadRequest);
                }
                // Filtering on UserID as well as ID means an ID that belongs to another user gives
                // the same 404 as an unknown ID.
                var dev = await DBAccessSecure.GetDeviceAsync(x => x.ID == devId && x.UserID == currentUser.UserID, true);
                if (dev == null)
                {
                    return Result.Fail("Device not found", HttpStatusCode.NotFound);
                }
                var settings = CurrentSettings;
                // Server removal comes first; if it fails, the method returns 503 and the local
                // record stays, so the two stores are not left with only the local copy deleted.
                if (settings.IsEnterprise)
                {
                    var result = await Server.DeleteDevice(dev.GKUser.ID, devId);
                    if (!result)
                    {
                        return Result.Fail("Failed to remove device from server", HttpStatusCode.ServiceUnavailable);
                    }
                }

                await DBAccessSecure.DeleteDeviceAsync(dev);
                DepositEventManager.DepositEvent(EventType.MFADeviceRemoved);
                // The current session was authenticated with this device, so once it is deleted
                // the workstation is locked with the configured proximity lock method and the
                // reason "Token Revoked".
                if (currentUser?.DeviceID == devId)
                {
                    SecurityManager.PerformLock(CurrentSettings.ProximityLockMethod, false, "Token Revoked");
                }
                return Result.Success();

            }
            catch (Exception ex)
            {
                LogHelper.Error(ex.Message);
                return Result.Fail("Failed to delete device", HttpStatusCode.InternalServerError);
            }
        }

        /// <summary>
        /// Changes the PIN of one of the connected user's devices. The new PIN is checked against
        /// the PIN policy and must differ from the current one; the expiry is then restarted, the
        /// hub is updated first in enterprise mode, and the result is saved locally.
        /// </summary>
        internal async Task<Result> ReqHandler_UpdateDevice(string id, string pin)
        {
            try
            {
                var currentUser = CurrentUser;
                if (currentUser == null)
                {
                    return Result.Fail("User not connected", HttpStatusCode.NotFound);
                }
                if (string.IsNullOrEmpty(id))
                {
                    return Result.Fail("Invalid device", HttpStatusCode.BadRequest);
                }
                if (string.IsNullOrEmpty(pin))
                {
                    return Result.Fail("PIN cannot be empty", HttpStatusCode.BadRequest);
                }
                var settings = CurrentSettings;
                var pinSettings = CurrentPinSettings;
                // A policy failure returns the policy's own message with 400 and the extra code
                // 490, which is the same code the same-PIN rejection below uses.
                if (!pinSettings.ValidatePIN(pin))
                {
                    return Result.Fail(pinSettings.GetMessage(), HttpStatusCode.BadRequest, 490);
                }
                var pinHash = CommonUtilities.ComputeHash(pin);

                // The ID is parsed only after the PIN has passed validation, so a request with
                // both a bad PIN and a bad ID reports the PIN problem.
                if (!Guid.TryParse(id, out var devId))
                {
                    return Result.Fail("Device Id malformed", HttpStatusCode.NotFound);
                }
                var dev = await DBAccessSecure.GetDeviceAsync(x => x.ID == devId && x.UserID == currentUser.UserID, true);
                if (dev == null)
                {
                    return Result.Fail("Device not found", HttpStatusCode.NotFound);
                }
                // Equal hashes mean the new PIN equals the stored one, which relies on ComputeHash
                // giving the same bytes for the same input; this hashes the candidate without salt
                // from the device.
                if (dev.PINHash.SequenceEqual(pinHash))
                {
                    return Result.Fail("Your new PIN must be different than your current PIN", HttpStatusCode.BadRequest, 490);
                }
                dev.PINHash = pinHash;
                dev.PINResetTime = DateTime.Now;
                // With ResetRequiredDays = 90, a change made now expires 90 days from now; a value
                // of 0 or less gives DateTime.MaxValue, so the PIN never expires.
                dev.PINExpireTime = pinSettings.ResetRequiredDays > 0 ? DateTime.Now.AddDays(pinSettings.ResetRequiredDays) : DateTime.MaxValue;
                if (settings.IsEnterprise)
                {
                    var result = await Server.PutDevice(dev.GKUser.ID, dev, false);
                    if (!result)
                    {
                        return Result.Fail("Failed to update device on server", HttpStatusCode.ServiceUnavailable);
                    }
                }
                await DBAccessSecure.UpdateDeviceAsync(dev);
                DepositEventManager.DepositEvent(EventType.MFADevicePinChanged);
                return Result.Success();
            }
            catch (Exception ex)
            {
                LogHelper.Error(ex.Message);
                return Result.Fail("Failed to update device", HttpStatusCode.InternalServerError);
            }
        }
        /// <summary>
        /// Registers a new device for the connected user. The registration-enabled switch is
        /// checked before the request body, so a disabled system answers 401 even to an empty
        /// request.
        /// </summary>
        internal async Task<Result> ReqHandler_CreateDevice(CreateDeviceDto dto)
        {
            try
            {
                var currentUser = CurrentUser;

                if (currentUser == null)
                {
                    return Result.Fail("User not connected", HttpStatusCode.NotFound);
                }

                var currentSettings = CurrentSettings;
                if (!currentSettings.DeviceRegistrationEnabled)
                {
                    return Result.Fail("Device registration is disabled", HttpStatusCode.Unauthorized);
                }
                if (dto == null)
                {
                    return Result.Fail("Invalid device", HttpStatusCode.BadRequest);
                }
                if (string.IsNullOrEmpty(dto.Pin))
                {
                    return Result.Fail("Pin cannot be null", HttpStatusCode.BadRequest);
                }
                var currentPinSettings = CurrentPinSettings;
                if (!currentPinSettings.ValidatePIN(dto.Pin))
                {
                    return Result.Fail(currentPinSettings.GetMessage(), HttpStatusCode.BadRequest);
                }
                // Only the hash of the PIN is kept on the device record; the plain PIN goes no
                // further than this method.
                var pinHash = CommonUtilities.ComputeHash(dto.Pin);

                var user = await DBAccessSecure.GetUserAsync(x => x.ID == currentUser.UserID);
                if (user == null)
                {
                    return Result.Fail("User not found", HttpStatusCode.NotFound);
                }
                // Type is cast straight from the request's number. SecureKey is stored as the
                // ASCII bytes of the given string, or null when it is empty. PINExpireTime follows
                // the same ResetRequiredDays rule as a PIN change.
                var dev = new GKDevice()
                {
                    DeviceID = dto.DeviceID,
                    SerialNumber = dto.SerialNumber,
                    Type = (DeviceType)dto.Type,
                    PINHash = pinHash,
                    PINResetTime = DateTime.Now,
                    PINExpireTime = currentPinSettings.ResetRequiredDays > 0 ? DateTime.Now.AddDays(currentPinSettings.ResetRequiredDays) : DateTime.MaxValue,
                    SecureKey = string.IsNullOrEmpty(dto.SecureKey) ? null : Encoding.ASCII.GetBytes(dto.SecureKey)
                };

                // The hub is told about the device before it is saved locally; on failure nothing
                // is written and 503 is returned.
                if (currentSettings.IsEnterprise)
                {
                    var result = await Server.PutDevice(user.ID, dev, false);
                    if (!result)
                    {
                        return Result.Fail("Failed to register device on server", HttpStatusCode.ServiceUnavailable);
                    }
                }
                // The device is persisted by adding it to the user's collection and saving the
                // user, not through a separate device insert.
                user.Devices.Add(dev);
                await DBAccessSecure.UpdateUserAsync(user);
                DepositEventManager.DepositEvent(EventType.MFADeviceAdded, currentUser?.UserID, dev.ID, null);
                return Result.Success();
            }
            catch (Exception ex)
            {
                LogHelper.Error(ex.Message);
                return Result.Fail("Failed to create device", HttpStatusCode.InternalServerError);
            }
        }

        /// <summary>
        /// Scans for nearby BLE tokens for at most about five seconds and marks each one as
        /// registered or not. Registration is judged by the hub in enterprise mode and by the local
        /// database otherwise.
        /// </summary>
        internal async Task<Result<List<NearbyDeviceInfoDto>>> ReqHandler_NearbyDevices(int maxDevices = 5)
        {
            try
            {
                var settings = CurrentSettings;

                if (settings.IsEnterprise)
                {
                    // In enterprise mode registration status can only come from the hub, so
                    // scanning is refused outright while it is disconnected.
                    if (Server.HubInfo.Status != ServerStatus.Connected)
                    {
                        return Result<List<NearbyDeviceInfoDto>>.Fail("Hub not connected", HttpStatusCode.ServiceUnavailable);
                    }
                }

                var foundDevices = new List<DevicePairInfo>();
                var startTime = DateTime.Now;
                // Each pass asks BLEManager only for the number still missing; with maxDevices =
                // 5, a first pass finding 3 makes the next pass ask for 2. When maxDevices is 0 or
                // less, the loop body never runs and an empty list is returned.
                while (foundDevices.Count < maxDevices)
                {
                    // The time cap ends the scan even when fewer than maxDevices tokens were seen,
                    // so callers can receive a partial list.
                    if ((DateTime.Now - startTime).TotalSeconds >= 5)
                    {
                        break;
                    }
                    var devices = BLEManager.GetNearbyDevices(-75, maxDevices - foundDevices.Count);
                    foreach (var dev in devices)
                    {
                        // Scans overlap, so the same token is seen again on later passes;
                        // deduplicating on DeviceID keeps each token once.
                        if (!foundDevices.Exists(d => d.DeviceID == dev.DeviceID))
                        {
                            foundDevices.Add(dev);
                        }
                    }
                    // Thread.Sleep blocks the calling thread for each 100 ms pause between passes,
                    // even though the method is async.
                    Thread.Sleep(100);
                }
                var data = new List<NearbyDeviceInfoDto>();
                if (settings.IsEnterprise)
                {
                    // The hub is queried once for the whole batch; a token counts as registered
                    // when it is absent from the returned unregistered list.
                    var unregistered = await Server.GetUnregisteredDevices(foundDevices.Select(x => x.DeviceID).ToList());
                    data.AddRange(foundDevices.Select(d => new NearbyDeviceInfoDto()
                    {
                        DeviceID = d.DeviceID,
                        DeviceType = d.DeviceType,
                        RSSI = d.RSSI,
                        Serial = d.Serial,
                        Registered = !unregistered.Contains(d.DeviceID)
                    }));
                }
                else
                {
                    // In standalone mode there is one database lookup per found token. The lookup
                    // matches DeviceID across all users, so a token registered to anyone shows as
                    // registered.
                    foreach (var d in foundDevices)
                    {
                        data.Add(new NearbyDeviceInfoDto()
                        {
                            DeviceID = d.DeviceID,
                            DeviceType = d.DeviceType,
                            RSSI = d.RSSI,
                            Serial = d.Serial,
                            Registered = (await DBAccessSecure.GetDeviceAsync(x => x.DeviceID == d.DeviceID, false) != null)
                        });
                    }
                }
                return Result<List<NearbyDeviceInfoDto>>.Success(data);
            }
            catch (Exception ex)
            {
                LogHelper.Error(ex.Message);
                return Result<List<NearbyDeviceInfoDto>>.Fail("Failed to find devices", HttpStatusCode.InternalServerError);
            }
        }

        /// <summary>
        /// Reports the last NFC card seen by NFCManager and whether it is registered. It does not
        /// wait for a new scan, so a card scanned earlier is returned until NFCManager replaces it.
        /// </summary>
        internal async Task<Result<NFCDeviceInfoDto>> ReqHandler_NearbyNFCDevice()
        {
            try
            {
                var settings = CurrentSettings;
                if (settings.IsEnterprise)
                {
                    if (Server.HubInfo.Status != ServerStatus.Connected)
                    {
                        return Result<NFCDeviceInfoDto>.Fail("Hub not connected", HttpStatusCode.ServiceUnavailable);
                    }
                }

                var device = NFCManager.LastNFCDevice;
                if (device != null && !string.IsNullOrEmpty(device.DeviceID))
                {
                    var dto = new NFCDeviceInfoDto()
                    {
                        DeviceID = device.DeviceID,
                        Serial = "SC-" + device.DeviceID.Replace(":", ""),
                        LastScanned = device.LastScanned,
                    };

                    if (settings.IsEnterprise)
                    {
                        var unregistered = await Server.GetUnregisteredDevices(new List<string>() { dto.DeviceID });
                        dto.Registered = !unregistered.Contains(dto.DeviceID);
                    }
                    else
                    {
                        dto.Registered = (await DBAccessSecure.GetDeviceAsync(x => x.DeviceID == dto.DeviceID, false) != null);
                    }
                    return Result<NFCDeviceInfoDto>.Success(dto);
                }

                // Reached when no card has been scanned or the last one has no ID.
                return Result<NFCDeviceInfoDto>.Fail("No NFC device found", HttpStatusCode.NotFound);
            }
            catch (Exception ex)
            {
                LogHelper.Error(ex.Message);
                return Result<NFCDeviceInfoDto>.Fail("Failed to find NFC device", HttpStatusCode.InternalServerError);
            }
        }

        /// <summary>
        /// Pings a BLE token synchronously and wraps the outcome in a completed task. An empty ID
        /// returns 400, and an unanswered ping returns 404.
        /// </summary>
        internal Task<Result> ReqHandler_PingDevice(string deviceID)
        {
            if (!string.IsNullOrEmpty(deviceID))
            {
                if (BLEManager.Ping(deviceID))
                {
                    return Task.FromResult(Result.Success());
                }
            }
            else
            {
                return Task.FromResult(Result.Fail("Missing deviceID", HttpStatusCode.BadRequest));
            }
            return Task.FromResult(Result.Fail("Failed to ping device", HttpStatusCode.NotFound));
        }


        /// <summary>
        /// Registers a device for a user named in the request rather than the connected user, so no
        /// session is required. Apart from that, it follows the same validation, hashing, hub-first
        /// and save order as ReqHandler_CreateDevice.
        /// </summary>
        internal async Task<Result> ReqHandler_RegisterTokenViaCP(RegisterTokenDto dto)
        {
            try
            {
                var currentsettings = CurrentSettings;

                if (!currentsettings.DeviceRegistrationEnabled)
                {
                    return Result.Fail("Device registration is disabled", HttpStatusCode.Unauthorized);
                }
                if (dto == null)
                {
                    return Result.Fail("Invalid device", HttpStatusCode.BadRequest);
                }
                if (string.IsNullOrEmpty(dto.Pin))
                {
                    return Result.Fail("Pin cannot be empty", HttpStatusCode.BadRequest);
                }
                var currentPinSettings = CurrentPinSettings;

                if (!currentPinSettings.ValidatePIN(dto.Pin))
                {
                    return Result.Fail(currentPinSettings.GetMessage(), HttpStatusCode.BadRequest);
                }

                var pinHash = CommonUtilities.ComputeHash(dto.Pin);

                // The parse result is ignored. A malformed ID leaves userId as Guid.Empty, so the
                // check below rejects malformed and all-zero IDs alike with 400.
                Guid.TryParse(dto.UserID, out var userId);

                if (userId == Guid.Empty)
                {
                    return Result.Fail("Invalid user ID", HttpStatusCode.BadRequest);
                }

                var user = await DBAccessSecure.GetUserAsync(x => x.ID == userId);
                
                if (user == null)
                {
                    return Result.Fail("User not found", HttpStatusCode.NotFound);
                }
                var dev = new GKDevice()
                {
                    DeviceID = dto.DeviceID,
                    SerialNumber = dto.SerialNumber,
                    Type = (DeviceType)dto.Type,
                    PINHash = pinHash,
                    PINResetTime = DateTime.Now,
                    PINExpireTime = currentPinSettings.ResetRequiredDays > 0 ? DateTime.Now.AddDays(currentPinSettings.ResetRequiredDays) : DateTime.MaxValue,
                    SecureKey = string.IsNullOrEmpty(dto.SecureKey) ? null : Encoding.ASCII.GetBytes(dto.SecureKey)
                };

                if (currentsettings.IsEnterprise)
                {
                    // Unlike the connected-user handlers, this one passes true as the third
                    // argument to PutDevice.
                    var result = await Server.PutDevice(user.ID, dev, true);
                    if (!result)
                    {
                        return Result.Fail("Failed to register device on server", HttpStatusCode.ServiceUnavailable);
                    }
                }
                user.Devices.Add(dev);
                await DBAccessSecure.UpdateUserAsync(user);
                // The event is recorded against the user from the request, since no connected user
                // is involved.
                DepositEventManager.DepositEvent(EventType.MFADeviceAdded, userId, dev.ID, null);

                return Result.Success();
            }
            catch (Exception ex)
            {
                LogHelper.Error(ex.Message);
                return Result.Fail("Failed to register token", HttpStatusCode.InternalServerError);
            }
        }

        /// <summary>
        /// Confirms that a token's hardware DeviceID belongs to the given user and returns the
        /// device's record ID with its details. That record ID is what ReqHandler_ResetPinViaCP
        /// expects as its deviceId.
        /// </summary>
        internal async Task<Result<TokenOwnershipResponse>> ReqHandler_ValidateTokenOwnership(Guid userId, string deviceId)
        {
            if (userId == Guid.Empty)
            {
                return Result<TokenOwnershipResponse>.Fail("Invalid user ID", HttpStatusCode.BadRequest);
            }

            if (string.IsNullOrEmpty(deviceId))
            {
                return Result<TokenOwnershipResponse>.Fail("Invalid device ID", HttpStatusCode.BadRequest);
            }

            // This method has no try/catch, so a database exception leaves it instead of becoming
            // a 500 Result.
            var user = await DBAccessSecure.GetUserAsync(x => x.ID == userId);

            if (user == null)
            {
                return Result<TokenOwnershipResponse>.Fail("User not found", HttpStatusCode.NotFound);
            }

            // The match is on the hardware DeviceID string; two entries with the same DeviceID
            // would return the first one.
            var device = user.Devices.FirstOrDefault(x => x.DeviceID == deviceId);
            if (device == null)
            {
                return Result<TokenOwnershipResponse>.Fail("Token/Card does not belong to this user.", HttpStatusCode.NotFound);
            }

            var response = new TokenOwnershipResponse
            {
                ID = device.ID,
                UserID = user.ID,
                DeviceType = device.Type,
                DeviceID = device.DeviceID,
                SerialNumber = device.SerialNumber,
            };
            
            return Result<TokenOwnershipResponse>.Success(response);
        }

        /// <summary>
        /// Resets a device PIN for a user given by ID, looking the device up by its record ID
        /// within that user's devices. Unlike ReqHandler_UpdateDevice, it does not reject a PIN
        /// equal to the current one.
        /// </summary>
        internal async Task<Result> ReqHandler_ResetPinViaCP(Guid userId, Guid deviceId, string newPin)
        {
            try
            {
                if (userId == Guid.Empty)
                {
                    return Result.Fail("Invalid user ID", HttpStatusCode.BadRequest);
                }

                if (deviceId == Guid.Empty)
                {
                    return Result.Fail("Invalid device ID", HttpStatusCode.BadRequest);
                }

                if (string.IsNullOrEmpty(newPin))
                {
                    return Result.Fail("Invalid request", HttpStatusCode.BadRequest);
                }

                var user = await DBAccessSecure.GetUserAsync(x => x.ID == userId);

                if (user == null)
                {
                    return Result.Fail("User not found", HttpStatusCode.NotFound);
                }

                // Searching only the user's own collection means a valid device ID of another user
                // is reported as not found.
                var device = user.Devices.FirstOrDefault(x => x.ID == deviceId);
                if (device == null)
                {
                    return Result.Fail("Device not found", HttpStatusCode.NotFound);
                }

                var settings = CurrentSettings;
                var pinSettings = CurrentPinSettings;

                // Policy validation happens after the lookups, so an unknown user or device is
                // reported before a policy violation.
                if (!pinSettings.ValidatePIN(newPin))
                {
                    return Result.Fail(pinSettings.GetMessage(), HttpStatusCode.BadRequest);
                }

                var pinHash = CommonUtilities.ComputeHash(newPin);

                device.PINHash = pinHash;
                device.PINResetTime = DateTime.Now;
                device.PINExpireTime = pinSettings.ResetRequiredDays > 0 ? DateTime.Now.AddDays(pinSettings.ResetRequiredDays) : DateTime.MaxValue;

                if (settings.IsEnterprise)
                {
                    // The hub is updated with the new hash and expiry before the local save; if it
                    // refuses, the local device keeps its old PIN.
                    var result = await Server.PutDevice(user.ID, device, true);
                    if (!result)
                    {
                        return Result.Fail("Failed to update device on server", HttpStatusCode.ServiceUnavailable);
                    }
                }
                await DBAccessSecure.UpdateDeviceAsync(device);
                DepositEventManager.DepositEvent(EventType.MFADevicePinChanged, userId, device.ID, null);

                return Result.Success();
            }
            catch (Exception ex)
            {
                LogHelper.Error(ex.Message);
                return Result.Fail("Failed to reset PIN", HttpStatusCode.InternalServerError);
            }
        }
    }
}
