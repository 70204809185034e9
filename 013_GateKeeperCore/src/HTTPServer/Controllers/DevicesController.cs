/*
 * Exposes HTTP endpoints for the signed-in user's devices: generating a PIN, listing devices,
 * deleting one, changing a device's PIN and registering a new one. Each action except GeneratePIN
 * first requires Manager.Instance.CurrentUser and returns NotFound without it. The three changing
 * actions, when the settings are enterprise, first send the change to Manager.Instance.Server and
 * return 503 if that reports failure, before the local database is written. A successful change is
 * then recorded through DepositEventManager. PINs are kept only as SHA-256 hashes of their UTF-8
 * bytes, so UpdateDevice and CreateDevice must hash the same way for comparisons to hold.
 */
using GateKeeper.Common;
using GateKeeper.Common.LocalServerDto;
using GateKeeper.DBSecure;
using GateKeeper.DBSecure.Models;
using Serilog;
using System;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web.Http;

namespace GateKeeper.Core.HTTPServer.Controllers
{
    public class DevicesController : ApiController
    {
        [HttpGet]
        public async Task<IHttpActionResult> GeneratePIN()
        {
            // This action doesn't check for a signed-in user; the PIN text comes straight from the
            // current PIN settings.
            string pin = Manager.Instance.CurrentPinSettings.GeneratePIN();
            return Ok(pin);
        }

        [HttpGet]
        public async Task<IHttpActionResult> GetAllDevices()
        {
            if (Manager.Instance.CurrentUser == null) return NotFound();

            var user = await Manager.Instance.DBAccessSecure.GetUserAsync(x => x.ID == Manager.Instance.CurrentUser.UserID,
                includeDevices: true);
            if (user == null) return NotFound();

            // The projection leaves out the PIN hash and the secure key itself; HasKey only
            // reports whether SecureKey is non-null.
            return Ok(user.Devices.Select(x => new { x.ID, x.DeviceID, x.Type, x.SerialNumber, x.Battery, HasKey = x.SecureKey != null }));
        }

        [HttpDelete]
        public async Task<IHttpActionResult> DeleteDevice(string id)
        {
            if (Manager.Instance.CurrentUser == null) return NotFound();

            // A malformed id makes Guid.Parse throw here, so that case doesn't produce NotFound.
            var devID = Guid.Parse(id);

            // Matching on both the device ID and the current user's ID limits deletion to the
            // caller's own devices; another user's device gives NotFound.
            var dev = await Manager.Instance.DBAccessSecure.GetDeviceAsync(x => x.ID == devID &&
                x.UserID == Manager.Instance.CurrentUser.UserID, track: true);
            if (dev == null) return NotFound();
            
            // On enterprise installs the remote delete must succeed first; if it returns false the
            // request ends with 503 and the local record is kept.
            if(Manager.Instance.CurrentSettings.IsEnterprise && !Manager.Instance.Server.DeleteDevice(dev.GKUser.ID, devID).Result)
            {
                return StatusCode(System.Net.HttpStatusCode.ServiceUnavailable);
            }

            await Manager.Instance.DBAccessSecure.DeleteDeviceAsync(dev);

            // The event is deposited only after the local delete has completed.
            Manager.Instance.DepositEventManager.DepositEvent(EventType.DeviceRemoved);

            //Lock the client if they delete themselves
            if (Manager.Instance.CurrentUser?.DeviceID == devID)
                Manager.Instance.PerformLock(Manager.Instance.CurrentSettings.ProximityLockMethod, showSplash: false, message: "Token Revoked");
            return Ok();
        }

        [HttpPut]
        public async Task<IHttpActionResult> UpdateDevice([FromBody]UpdateDeviceDto dto)
        {
            if (Manager.Instance.CurrentUser == null) return NotFound();

            //Validate PIN
            if (!Manager.Instance.CurrentPinSettings.ValidatePIN(dto.Pin))
                return Ok(new { Code = 490, Message = Manager.Instance.CurrentPinSettings.GetMessage() });

            // Hashing must match CreateDevice so the comparison below works, e.g. "1234" gives 4
            // UTF-8 bytes and a 32-byte hash.
            HashAlgorithm sha = SHA256.Create();
            byte[] pinHash = sha.ComputeHash(Encoding.UTF8.GetBytes(dto.Pin));

            var devID = Guid.Parse(dto.ID);

            var dev = await Manager.Instance.DBAccessSecure.GetDeviceAsync(x => x.ID == devID &&
                x.UserID == Manager.Instance.CurrentUser.UserID, track: true);
            if (dev == null) return NotFound();

            // The new hash is compared byte by byte with the stored one; a repeated PIN is refused
            // with Code 490 inside an HTTP 200 reply.
            if (dev.PINHash.SequenceEqual(pinHash))
                return Ok(new { Code = 490, Message = "Your new PIN must be different than your current PIN" });

            // A ResetRequiredDays of 0 or less leaves the expiry at DateTime.MaxValue; with 90 it
            // becomes local now plus 90 days.
            DateTime expireTime = DateTime.MaxValue;
            if (Manager.Instance.CurrentPinSettings.ResetRequiredDays > 0)
            {
                expireTime = DateTime.Now + TimeSpan.FromDays(Manager.Instance.CurrentPinSettings.ResetRequiredDays);
            }

            // The entity is changed before the remote call so the server receives the new hash and
            // times; if that call fails, UpdateDeviceAsync is not reached and the change is not
            // saved locally.
            dev.PINHash = pinHash;
            dev.PINExpireTime = expireTime;
            dev.PINResetTime = DateTime.Now;

            if(Manager.Instance.CurrentSettings.IsEnterprise && !Manager.Instance.Server.PutDevice(dev.GKUser.ID, dev, false).Result)
            {
                return StatusCode(System.Net.HttpStatusCode.ServiceUnavailable);
            }

            await Manager.Instance.DBAccessSecure.UpdateDeviceAsync(dev);

            Manager.Instance.DepositEventManager.DepositEvent(EventType.PinChanged);

            // Success is signalled by Code 200 in the body, matching the 490 replies above.
            return Ok(new { Code = 200 });
        }

        [HttpPost]
        public async Task<IHttpActionResult> CreateDevice([FromBody]CreateDeviceDto dto)
        {
            if (Manager.Instance.CurrentUser == null)
                return NotFound();

            // Disabled registration gives the same NotFound as a missing user.
            if (Manager.Instance.CurrentSettings.DeviceRegistrationEnabled == false)
            {
                return NotFound();
            }

            //Validate PIN
            if (!Manager.Instance.CurrentPinSettings.ValidatePIN(dto.Pin))
                return Ok(new { Code = 490, Message = Manager.Instance.CurrentPinSettings.GetMessage() });

            HashAlgorithm sha = SHA256.Create();
            byte[] pinHash = sha.ComputeHash(Encoding.UTF8.GetBytes(dto.Pin ?? "0000"));
            var user = await Manager.Instance.DBAccessSecure.GetUserAsync(x => x.ID == Manager.Instance.CurrentUser.UserID,
               includeDevices: true);
            if (user == null) return NotFound();

            // Same expiry rule as UpdateDevice.
            DateTime expireTime = DateTime.MaxValue;
            if (Manager.Instance.CurrentPinSettings.ResetRequiredDays > 0)
            {
                expireTime = DateTime.Now + TimeSpan.FromDays(Manager.Instance.CurrentPinSettings.ResetRequiredDays);
            }

            // SecureKey is stored as the ASCII bytes of the given text, or null when none is sent.
            GKDevice dev = new GKDevice
            {
                DeviceID = dto.DeviceID,
                SerialNumber = dto.SerialNumber,
                Type = (DeviceType)dto.Type,
                PINHash = pinHash,
                PINExpireTime = expireTime,
                PINResetTime = DateTime.Now,
                SecureKey = dto.SecureKey != null ? Encoding.ASCII.GetBytes(dto.SecureKey) : null
            };
            // The remote put uses the user's ID and happens before the device is added locally, so
            // a failure leaves the user's device list unchanged.
            if (Manager.Instance.CurrentSettings.IsEnterprise && !Manager.Instance.Server.PutDevice(user.ID, dev, false).Result)
            {
                return StatusCode(System.Net.HttpStatusCode.ServiceUnavailable);
            }

            // The device is saved through the user's Devices collection, which is why the user was
            // loaded with includeDevices.
            user.Devices.Add(dev);
            await Manager.Instance.DBAccessSecure.UpdateUserAsync(user);

            // dev.ID is read after the save and stored with the user's ID as the event's object.
            Manager.Instance.DepositEventManager.DepositEvent(EventType.AddDevice, userId: Manager.Instance.CurrentUser?.UserID,
            objectId1: dev.ID);

            return Ok(new { Code = 200 });
        }

    }
}
