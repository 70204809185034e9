/*
 * A local HTTP API for enrolling users with BLE devices. NearbyDevices polls the BLE layer for a
 * few seconds and marks each sensed device as registered or not, asking the server in enterprise
 * mode and the local database otherwise. Register first checks the admin PIN and, if asked, the
 * account credentials. It then builds one user holding one device and one credential. In
 * enterprise mode it posts that user to the server before saving it locally, so a server refusal
 * leaves nothing stored. It returns a one-time recovery code and a TOTP QR image. Every random
 * character comes from one shared generator, and a lock serializes access to it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Web.Http;
using System.Security.Cryptography;
using System.Text;
using GateKeeper.Common;
using GateKeeper.Core.Model;
using GateKeeper.BLE;
using QRCoder;
using Serilog;

namespace GateKeeper.Core.UI
{
    [RouteAttribute("[controller]/[action]")]
    public class RegistrationController : ApiController
    {
        /// <summary>
        /// This one generator is shared by every request, so SecureRandomIndex takes a lock on it
        /// before each read.
        /// </summary>
        private static readonly RandomNumberGenerator SecureRandom = RandomNumberGenerator.Create();

        [HttpGet]
        public IHttpActionResult NearbyDevices(int maxDevices)
        {
            // In enterprise mode, registration status can only come from the server, so a missing
            // connection fails the call with 400.
            if (Manager.Instance.CurrentSettings.IsEnterprise
                && Manager.Instance.Server.Status != ServerStatus.Connected)
            {
                return StatusCode(HttpStatusCode.BadRequest);
            }
            // wait up to 5 seconds or until enough devices are sensed
            List<DevicePairInfo> devices = new List<DevicePairInfo>();
            DateTime start = DateTime.Now;
            // The loop stops once maxDevices distinct devices are found or 5 seconds have passed;
            // a maxDevices of zero or less returns an empty list at once.
            while (devices.Count < maxDevices && (DateTime.Now - start).TotalSeconds < 5)
            {
                // Only the remaining count is requested; for example, with maxDevices 3 and one
                // device already found, the scan is asked for 2.
                foreach (DevicePairInfo devicePairInfo in Manager.Instance.BLE.GetNearbyDevices(-50, maxDevices - devices.Count))
                {
                    // The same device can show up in several scanning rounds, so devices are
                    // deduplicated by DeviceID.
                    if (!devices.Exists(x => x.DeviceID == devicePairInfo.DeviceID))
                    {
                        devices.Add(devicePairInfo);
                    }
                }
                // This short pause between scans bounds the loop to about fifty rounds within the
                // 5-second window.
                Thread.Sleep(100);
            }

            // get service to see which devices are not registered if running as an enterprise
            List<NearbyDeviceInfoDto> result = new List<NearbyDeviceInfoDto>();
            if (Manager.Instance.CurrentSettings.IsEnterprise)
            {
                // All IDs go to the server in one call, and a device counts as registered when it
                // is absent from the returned unregistered list.
                List<string> unregistered = Manager.Instance.Server.GetUnregisteredDevices(devices.Select(x => x.DeviceID).ToList());
                foreach (DevicePairInfo devicePairInfo in devices)
                {
                    result.Add(new NearbyDeviceInfoDto()
                    {
                        DeviceID = devicePairInfo.DeviceID,
                        DeviceType = devicePairInfo.DeviceType,
                        RSSI = devicePairInfo.RSSI,
                        Serial = devicePairInfo.Serial,
                        Registered = !unregistered.Contains(devicePairInfo.DeviceID)
                    });
                }
            }
            else // check local database
            {
                // A single context serves every lookup, and each sensed device costs one query.
                using (GKDBContext db = new GKDBContext())
                {
                    foreach (DevicePairInfo devicePairInfo in devices)
                    {
                        result.Add(new NearbyDeviceInfoDto()
                        {
                            DeviceID = devicePairInfo.DeviceID,
                            DeviceType = devicePairInfo.DeviceType,
                            RSSI = devicePairInfo.RSSI,
                            Serial = devicePairInfo.Serial,
                            Registered = db.GKDevices.FirstOrDefault(x => x.DeviceID == devicePairInfo.DeviceID) != null
                        });
                    }
                }
            }

            return Ok(result);
        }

        [HttpGet]
        public IHttpActionResult Ping(string deviceID)
        {
            return Ok(new { status = Manager.Instance.BLE.Ping(deviceID) });
        }

        [HttpPost]
        public IHttpActionResult Register([FromBody] RegisterDto dto)
        {
            // check if user registration is enabled
            if (!Manager.Instance.CurrentSettings.UserRegistrationEnabled)
            {
                // When registration is disabled, the endpoint answers 404, as if it did not exist.
                return NotFound();
            }

            // check if admin pin code is entered correctly
            if (!Manager.Instance.CurrentPinSettings.ValidatePIN(dto.Pin))
            {
                // A wrong PIN still returns HTTP 200; the client must read Code 490 and show the
                // returned HTML message.
                return Ok(new
                {
                    Code = 490,
                    Message = Manager.Instance.CurrentPinSettings.GetMessageHTML()
                });
            }

            // An empty domain, or one matching the machine name after upper-casing, becomes the
            // machine name, so the local-account check further down can use plain equality.
            if (string.IsNullOrEmpty(dto.Domain) || dto.Domain.ToUpper() == Environment.MachineName)
            {
                dto.Domain = Environment.MachineName;
            }

            // if specified, check if the combination of username, password, domain are valid before registering
            if (dto.Validate)
            {
                // Credentials are checked against the OS only when the client sets Validate; a
                // failed check returns 401.
                if (!Manager.Instance.Native.ValidateCredential(dto.Username, dto.Domain, dto.Password))
                {
                    return StatusCode(HttpStatusCode.Unauthorized);
                }
            }

            // hash the PIN
            HashAlgorithm sha256 = new SHA256CryptoServiceProvider();
            // Only the SHA-256 of the UTF-8 PIN is stored; the same hasher instance is reused for
            // the recovery hash.
            byte[] hash = sha256.ComputeHash(Encoding.UTF8.GetBytes(dto.Pin));

            // set credential type
            CredentialType type = CredentialType.Domain;
            // A machine-local domain selects the local credential type for the OS; an unknown OS
            // keeps Domain and logs a warning.
            if (dto.Domain == Environment.MachineName)
            {
                if (Manager.Instance.Native.OSType == OSType.Windows) { type = CredentialType.WindowsLocal; }
                else if (Manager.Instance.Native.OSType == OSType.Mac) { type = CredentialType.MacLocal; }
                else { Log.Warning("Unknown os type during user registration"); }
            }

            // generate ably recovery code
            const string chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
            // The code is 16 characters drawn from 36 symbols. Only its hash is kept, so the
            // plaintext exists only in the response.
            string recoveryCode = new string(Enumerable.Repeat(chars, 16).Select(s => s[SecureRandomIndex(s.Length)]).ToArray());

            // get device expire time
            DateTime expireTime = DateTime.MaxValue;
            // A ResetRequiredDays of zero or less means the PIN never expires; a value of 90 sets
            // the expiry to now plus 90 days.
            if (Manager.Instance.CurrentPinSettings.ResetRequiredDays > 0)
            {
                expireTime = DateTime.Now + TimeSpan.FromDays(Manager.Instance.CurrentPinSettings.ResetRequiredDays);
            }
            // The secret is 56 base32 characters, 280 bits in all. It is stored encrypted and
            // handed to the user only inside the QR image.
            string secret = GenerateOTPSecret();

            // create user
            GKUser registeredUser = new GKUser()
            {
                Name = dto.DisplayName,
                Devices = new List<GKDevice>() { new GKDevice() {
                    // The device row records the PIN hash, the expiry computed above and the reset
                    // time set to now. A null SecureKey stays null; otherwise its ASCII bytes are
                    // kept.
                    DeviceID = dto.DeviceID,
                    Type = (DeviceType)dto.Type,
                    PINHash = hash,
                    SerialNumber = dto.SerialNumber,
                    PINExpireTime = expireTime,
                    PINResetTime = DateTime.Now,
                    SecureKey = dto.SecureKey != null ? Encoding.ASCII.GetBytes(dto.SecureKey) : null,
                } },
                Credentials = new List<GKCredential>() { new GKCredential() {
                    // The account password is kept only in the form returned by Native.Encrypt.
                    Type = type,
                    Username = dto.Username,
                    Domain = dto.Domain,
                    Password = Manager.Instance.Native.Encrypt(dto.Password)
                } },
                RecoveryHash = sha256.ComputeHash(Encoding.UTF8.GetBytes(recoveryCode)),
                Email = dto.Email,
                Phone = dto.Phone,
                PhoneExt = dto.PhoneExt,
                Secret = Manager.Instance.Native.Encrypt(secret)
            };

            // if running as an enterprise, register data with the server.
            try
            {
                int code;
                if (Manager.Instance.CurrentSettings.IsEnterprise)
                {
                    // A server refusal returns its code inside an HTTP 200 and skips the local
                    // save.
                    if (!Manager.Instance.Server.PostComputerUser(registeredUser, out code))
                    {
                        return Ok(new { Code = code });
                    }
                }
            }
            catch (LicenseException le)
            {
                // A license failure is reported the same way, through its code with HTTP 200.
                return Ok(new { le.Code });
            }

            // save to the database
            using (GKDBContext db = new GKDBContext())
            {
                db.GKUsers.Add(registeredUser);
                // A single SaveChanges stores the user together with its device and credential
                // rows.
                db.SaveChanges();
            }

            // notify UI that there is a user registered
            Manager.Instance.DepositEvent(EventType.UserRegistered);
            Manager.Instance.DepositEvent(EventType.CredentialRegistered);
            Manager.Instance.DepositEvent(EventType.DeviceRegistered);

            // On success the body carries Code 200 and the plaintext recovery code. OTPUrl holds a
            // base64 PNG of the QR code, not a URL.
            return Ok(new
            {
                Code = 200,
                RecoveryCode = recoveryCode,
                OTPUrl = GenerateQRCodeAsString(secret, registeredUser.Email)
            });
        }

        /// <summary>
        /// This is the per-device shape returned by NearbyDevices.
        /// </summary>
        public class NearbyDeviceInfoDto
        {
            public string DeviceID { get; set; }
            public DeviceType DeviceType { get; set; }
            public int RSSI { get; set; }
            public string Serial { get; set; }
            public bool Registered { get; set; }
        }

        /// <summary>
        /// This is the request body for Register. Type is cast straight to DeviceType, and Validate
        /// turns the OS credential check on.
        /// </summary>
        public class RegisterDto
        {
            public string DeviceID { get; set; }
            public string SerialNumber { get; set; }
            public int Type { get; set; }
            public string SecureKey { get; set; }
            public string Username { get; set; }
            public string Domain { get; set; }
            public string Password { get; set; }
            public string DisplayName { get; set; }
            public string Pin { get; set; }
            public bool Validate { get; set; }
            public string Email { get; set; }
            public string Phone { get; set; }
            public string PhoneExt { get; set; }
        }

        [HttpGet]
        public IHttpActionResult SearchAD(string name)
        {
            // The search term goes to the native layer unchanged, and its result is returned as
            // is.
            return Ok(Manager.Instance.Native.SearchActiveDirectory(name));
        }

        public static string GenerateOTPSecret()
        {
            const string chars = "abcdefghijklmnopqrstuvwxyz234567";
            // The characters come from the 32-symbol base32 alphabet, so each one encodes 5 bits.
            return new string(Enumerable.Repeat(chars, 56).Select(s => s[SecureRandomIndex(s.Length)]).ToArray());
        }

        public static string GenerateQRCodeAsString(string secret, string label)
        {
            string appName = "GateKeeper Login";
            // The URI follows the otpauth format read by authenticator apps: SHA1, 6 digits and a
            // 30-second period. The app name is escaped for both the label prefix and the issuer.
            string totpAuthUrl = $"otpauth://totp/{Uri.EscapeDataString(appName)}:{label}?secret={secret}&issuer={Uri.EscapeDataString(appName)}&algorithm=SHA1&digits=6&period=30";

            // The QR code uses error-correction level Q.
            using (QRCoder.QRCode qrCode = new QRCoder.QRCode(new QRCodeGenerator().CreateQrCode(totpAuthUrl, QRCodeGenerator.ECCLevel.Q)))
                using (MemoryStream ms = new MemoryStream())
            {
                // The image is drawn at 20 pixels per module and encoded as PNG into memory.
                qrCode.GetGraphic(20).Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                ms.Position = 0;
                // The image is returned as base64 so it can travel inside the JSON response.
                return Convert.ToBase64String(ms.ToArray());
            }
        }

        private static int SecureRandomIndex(int length)
        {
            byte[] bytes = new byte[4];
            lock (SecureRandom)
            {
                SecureRandom.GetBytes(bytes);
            }
            // Four random bytes are read as an unsigned integer and reduced by remainder into 0 to
            // length-1. For example, 1000 % 36 = 28, which picks '2' from the recovery alphabet.
            return (int)(BitConverter.ToUInt32(bytes, 0) % (uint)length);
        }
    }
}
