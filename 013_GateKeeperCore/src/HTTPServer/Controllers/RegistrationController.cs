/*
 * Serves HTTP endpoints for enrolling users and devices: it lists the last NFC scan and nearby BLE
 * devices with their registration state, pings a device, registers a user, searches Active
 * Directory and lists users by email. In enterprise mode registration state and user lists come
 * from the hub through Manager.Instance.Server, otherwise from the local secure database.
 * Registration validates the request, builds a GKUser, posts it to the hub in enterprise mode,
 * then stores it locally and records an event.
 */
using GateKeeper.Common;
using GateKeeper.DBSecure.Models;
using GateKeeper.Core.Util;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Web.Http;
using System.Text;
using GateKeeper.BLE;
using QRCoder;
using System.Drawing.Imaging;
using GateKeeper.Common.LocalServerDto;

namespace GateKeeper.Core.HTTPServer.Controllers
{
    public class RegistrationController : ApiController
    {
        [HttpGet]
        public async Task<IHttpActionResult> NearbyNFCDevice()
        {
            // Enterprise lookups need the hub, so without a connected hub the request fails with
            // 400 before any device data is read.
            if (Manager.Instance.CurrentSettings.IsEnterprise && Manager.Instance.Server.HubInfo.Status != ServerStatus.Connected)
            {
                return StatusCode(HttpStatusCode.BadRequest);
            }

            // Only the single most recently scanned NFC device is reported; with none, an empty
            // DTO is returned instead of an error.
            if (Manager.Instance.lastNFCDevice != null && !string.IsNullOrEmpty(Manager.Instance.lastNFCDevice.DeviceID))
            {
                var devices = new List<NFCDeviceInfoDto>();
                // The serial is built from the ID with colons dropped, so an ID of AA:BB:CC
                // becomes SC-AABBCC.
                devices.Add(new NFCDeviceInfoDto()
                {
                     DeviceID = Manager.Instance.lastNFCDevice.DeviceID,
                     Serial = "SC-" + Manager.Instance.lastNFCDevice.DeviceID.Replace(":", ""),
                     LastScanned = Manager.Instance.lastNFCDevice.LastScanned,
                });
                if (Manager.Instance.CurrentSettings.IsEnterprise)
                {
                    // The hub returns the IDs it does not know, so a device counts as registered
                    // when its ID is absent from that list.
                    var unregisteredDevices = await Manager.Instance.Server.GetUnregisteredDevices(devices.Select(x => x.DeviceID).ToList());
                    foreach(var d in devices)
                    {
                        d.Registered = !unregisteredDevices.Contains(d.DeviceID);
                    }
                }
                else
                {
                    foreach (var d in devices)
                    {
                        d.Registered = await Manager.Instance.DBAccessSecure.GetDeviceAsync(x => x.DeviceID == d.DeviceID) != null;
                    }
                }

                return Ok(devices.FirstOrDefault());
            }

            return Ok(new NFCDeviceInfoDto());

        }

        [HttpGet]
        public async Task<IHttpActionResult> NearbyDevices(int maxDevices)
        {
            if(Manager.Instance.CurrentSettings.IsEnterprise && Manager.Instance.Server.HubInfo.Status != ServerStatus.Connected)
            {
                return StatusCode(HttpStatusCode.BadRequest);
            }
            var devices = new List<DevicePairInfo>();
            // Polls the BLE scanner for up to five seconds with 100 ms pauses, stopping early once
            // maxDevices distinct IDs are collected; zero or less skips the loop and yields an
            // empty list.
            var start = DateTime.Now;
            while (devices.Count < maxDevices && (DateTime.Now - start).TotalSeconds < 5)
            {
                // Each pass asks only for the still missing count, using -75 as the signal
                // threshold argument, and skips IDs already collected.
                foreach (var b in Manager.Instance.BLE.GetNearbyDevices(-75, maxDevices - devices.Count))
                {
                    if (!devices.Exists(x => x.DeviceID == b.DeviceID))
                    {
                        devices.Add(b);
                    }
                }
                System.Threading.Thread.Sleep(100);
            }

            var deviceInfo = new List<NearbyDeviceInfoDto>();

            if (Manager.Instance.CurrentSettings.IsEnterprise)
            {
                var unregisteredDevices = await Manager.Instance.Server.GetUnregisteredDevices(devices.Select(x => x.DeviceID).ToList());

                foreach (var d in devices)
                    deviceInfo.Add(new NearbyDeviceInfoDto() { DeviceID = d.DeviceID, DeviceType = d.DeviceType, RSSI = d.RSSI, Serial = d.Serial, Registered = !unregisteredDevices.Contains(d.DeviceID) });
            }
            else
            {
                foreach (var d in devices)
                    deviceInfo.Add(new NearbyDeviceInfoDto() { DeviceID = d.DeviceID, DeviceType = d.DeviceType, RSSI = d.RSSI, Serial = d.Serial, Registered = await Manager.Instance.DBAccessSecure.GetDeviceAsync(x => x.DeviceID == d.DeviceID) != null });

            }

            return Ok(deviceInfo);

        }

        [HttpGet]
        public async Task<IHttpActionResult> Ping(string deviceID)
        {
            return Ok(new t<bool>(Manager.Instance.BLE.Ping(deviceID)));
        }

        [HttpPost]
        public async Task<IHttpActionResult> Register([FromBody]RegisterDto dto)
        {
            // With registration disabled the endpoint answers 404; later validation failures come
            // back as HTTP 200 with a code in the body, 400 for missing fields and 490 for a PIN
            // the PIN policy rejects.
            if (!Manager.Instance.CurrentSettings.UserRegistrationEnabled)
            {
                return NotFound();
            }

            if (string.IsNullOrEmpty(dto.SerialNumber) || string.IsNullOrEmpty(dto.DeviceID) || string.IsNullOrEmpty(dto.Pin))
                return Ok(new r<int, string>(400, "Must include token"));

            if (string.IsNullOrEmpty(dto.DisplayName) || string.IsNullOrEmpty(dto.Email))
                return Ok(new r<int, string>(400, "Must include Name and Email"));

            if (!Manager.Instance.CurrentPinSettings.ValidatePIN(dto.Pin))
                return Ok(new r<int, string>(490, Manager.Instance.CurrentPinSettings.GetMessageHTML()));

            // Credentials are stored only when username, password and domain are all given;
            // otherwise the user gets an empty credential list.
            var passwordSupplied = !string.IsNullOrEmpty(dto.Username) &&
                                   !string.IsNullOrEmpty(dto.Password) &&
                                   !string.IsNullOrEmpty(dto.Domain);

            if (passwordSupplied)
            {
                // A domain matching the machine name case-insensitively is rewritten to the exact
                // machine name so the comparison that picks the credential type below matches.
                if (string.IsNullOrEmpty(dto.Domain) || dto.Domain.ToUpper() == Environment.MachineName)
                    dto.Domain = Environment.MachineName;
            }

            // The password is checked against the OS only when the client sets Validate; a failed
            // check ends with 401 before anything is stored.
            if (passwordSupplied && dto.Validate)
            {
                if (!Manager.Instance.Native.ValidateCredential(dto.Username, dto.Domain, dto.Password))
                {
                   return StatusCode(HttpStatusCode.Unauthorized);
                }
            }

            var sha = new SHA256CryptoServiceProvider();
            byte[] pinHash = sha.ComputeHash(Encoding.UTF8.GetBytes(dto.Pin));

            // A machine-local domain maps to a Windows or Mac credential by OS; any other domain
            // is treated as Active Directory.
            var credentialType = CredentialType.ActiveDirectory;
            if (dto.Domain == Environment.MachineName)
            {
                if (Manager.Instance.Native.OSType == OSType.Windows)
                    credentialType = CredentialType.Windows;
                else if (Manager.Instance.Native.OSType == OSType.Mac)
                    credentialType = CredentialType.Mac;
                else
                    Log.Warning("Unknown os type during user registration");
            }

            var rng = new RNGCryptoServiceProvider();
            // Builds an eight-character code from 36 letters and digits; the plain code goes back
            // to the client once in the response, while the user stores only its hash.
            string recoveryCode = new string(Enumerable.Repeat("ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789", 8)
                .Select(s => s[NextSecureIndex(rng, s.Length)]).ToArray());

            DateTime expireTime = DateTime.MaxValue;
            // With ResetRequiredDays of 90 the PIN expires 90 days from now; zero or less leaves
            // it at DateTime.MaxValue.
            if(Manager.Instance.CurrentPinSettings.ResetRequiredDays > 0)
            {
                expireTime = DateTime.Now + TimeSpan.FromDays(Manager.Instance.CurrentPinSettings.ResetRequiredDays);
            }

            var secret = Helpers.GenerateOTPSecret;

            var user = new GKUser()
            {
                Name = dto.DisplayName,
                Devices = new List<GKDevice>() { new GKDevice() { DeviceID = dto.DeviceID, Type = (DeviceType)dto.Type, PINHash = pinHash,
                    SerialNumber = dto.SerialNumber, PINExpireTime = expireTime, PINResetTime = DateTime.Now, SecureKey = dto.SecureKey != null ? Encoding.ASCII.GetBytes(dto.SecureKey) : null } },
                Credentials = !passwordSupplied ? new List<GKCredential>() : new List<GKCredential>()
                {
                    new GKCredential()
                    {
                        Type = credentialType,
                        Username = dto.Username,
                        Domain = dto.Domain,
                        Password = Manager.Instance.Native.Encrypt(dto.Password),
                    }
                },
                RecoveryHash = sha.ComputeHash(Encoding.UTF8.GetBytes(recoveryCode)),
                Email = dto.Email,
                Phone = dto.Phone,
                PhoneExt = dto.PhoneExt,
                Secret = Manager.Instance.Native.Encrypt(secret),
                Serial = 1,
            };

            try
            {
                // In enterprise mode the hub must accept the user first; a rejection or a
                // registration exception returns its code without saving anything locally.
                if (Manager.Instance.CurrentSettings.IsEnterprise)
                {
                    var ret = Manager.Instance.Server.PostUser(user).Result;
                    if (!ret.success)
                        return Ok(new c<int>(ret.status));
                }
            }
            catch (GateKeeper.Common.UserRegistrationServerException ex)
            {
                return Ok(new c<int>(ex.Code));
            }
            

            await Manager.Instance.DBAccessSecure.AddUserAsync(user);
            Manager.Instance.DepositEventManager.DepositEvent(EventType.UserRegistration,
                userID: user?.ID,
                deviceID: user.Devices.FirstOrDefault()?.ID,
                credentialID: user.Credentials.FirstOrDefault()?.ID);

            // The response carries the recovery code and a QR code built from the plain OTP secret
            // and the email.
            return Ok(new v<int,string,string,string>(200, recoveryCode, Helpers.GenerateQRCodeAsString(secret,user.Email),"User enrolled successfully"));
        }

        /// <summary>
        /// Rejection sampling for an unbiased index: with max 36, 256 % 36 is 4, so the limit is
        /// 252; bytes 252 to 255 are redrawn and each index maps to exactly seven byte values.
        /// Expects max from 1 to 256.
        /// </summary>
        private static int NextSecureIndex(RandomNumberGenerator rng, int max)
        {
            var buffer = new byte[1];
            int limit = 256 - (256 % max);
            do
            {
                rng.GetBytes(buffer);
            } while (buffer[0] >= limit);
            return buffer[0] % max;
        }

        [HttpGet]
        public async Task<IHttpActionResult> SearchAD(string name)
        {
            var results = Manager.Instance.Native.SearchActiveDirectory(name);
            return Ok(results);
        }

        [HttpGet]
        public async Task<IHttpActionResult> GetAllUsers(string email = null, string token = null)
        {

            // When a token is given it must parse as a GUID equal to the current user's token;
            // without a token this check is skipped.
            if(token != null && Manager.Instance.CurrentUser.Token != Guid.Parse(token))
            {
                return Unauthorized();
            }
            if (!Manager.Instance.CurrentSettings.IsEnterprise)
            {
                return BadRequest("Only available for Enterprise");
            }

            try
            {
                // Any failure in the hub lookup or mapping becomes 503; only name and email of
                // each user are returned.
                var users = await Manager.Instance.Server.GetUsersByEmail(email);

                var authorizedUsers = new List<AllUsersDto>();
                foreach (var u in users)
                {
                    authorizedUsers.Add(new AllUsersDto()
                    {
                        Name = u.Name,
                        Email = u.Email,
                    });
                }

                return Ok(authorizedUsers);
            }
            catch (Exception)
            {
                return StatusCode(HttpStatusCode.ServiceUnavailable);
            }
        }
    }
}
