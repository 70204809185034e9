using System;
using System.IO;
using System.Net.Http;
using GateKeeper.Common;
using GateKeeper.Cryptography;
using GateKeeper.Registry;
using Newtonsoft.Json;
using OtpNet;
using QRCoder;

namespace GateKeeper.Core
{
    /// <summary>
    /// Token checks, one-time codes and QR codes used by the managers.
    /// </summary>
    internal static class Helpers
    {
        private const string OTP_APP_NAME = "GateKeeper Login";

        /// <summary>
        /// A request without a token passes; one with a token passes only when it is the
        /// connected user's token.
        /// </summary>
        public static bool TokenNullOrValid(string token, Guid userToken)
        {
            if (string.IsNullOrEmpty(token))
            {
                return true;
            }

            return Guid.TryParse(token, out var parsed) && parsed == userToken;
        }

        /// <summary>
        /// Current code of a TOTP credential whose secret (base32) is stored encrypted. An empty
        /// string when it cannot be made.
        /// </summary>
        public static string GenerateOTP(byte[] secret, DateTime? internetTime = null)
        {
            try
            {
                var totp = new Totp(Base32Encoding.ToBytes(CryptoService.Decrypt(secret).Replace(" ", "")));

                if (internetTime != null)
                    return totp.ComputeTotp(((DateTime)internetTime).ToUniversalTime());
                else
                    return totp.ComputeTotp();
            }
            catch (Exception e)
            {
                LogHelper.Warn("Failed to generate otp: " + e.Message);
                return "";
            }
        }

        /// <summary>
        /// Checks a code against a plain base32 secret at the given time, allowing one 30-second
        /// step either side.
        /// </summary>
        public static bool VerifyOTP(string code, string secret, DateTime time)
        {
            var totp = new Totp(Base32Encoding.ToBytes(secret.Replace(" ", "")));
            return totp.VerifyTotp(time.ToUniversalTime(), code, out _, VerificationWindow.RfcSpecifiedNetworkDelay);
        }

        /// <summary>
        /// Time read from the Date header of the hub at the configured server address; the local
        /// clock (UTC) when the hub does not answer.
        /// </summary>
        public static DateTime GetInternetTime()
        {
            try
            {
                using (var client = new HttpClient { Timeout = TimeSpan.FromSeconds(3) })
                using (var response = client.SendAsync(new HttpRequestMessage(HttpMethod.Head, RegistryAccess.GetServerAddress())).ConfigureAwait(false).GetAwaiter().GetResult())
                {
                    // Any status carries the server's Date header.
                    if (response.Headers.Date != null)
                    {
                        return response.Headers.Date.Value.UtcDateTime;
                    }
                }
            }
            catch (Exception e)
            {
                LogHelper.Warn("Internet time unavailable: " + e.Message);
            }

            return DateTime.UtcNow;
        }

        /// <summary>
        /// PNG (base64) of the otpauth:// link that an authenticator app scans for this secret.
        /// </summary>
        public static string GenerateQRCodeAsString(string secret, string label)
        {
            string totpAuthUrl = $"otpauth://totp/{Uri.EscapeDataString(OTP_APP_NAME)}:{label}?secret={secret}&issuer={Uri.EscapeDataString(OTP_APP_NAME)}&algorithm=SHA1&digits=6&period=30";
            return QRCodeAsString(totpAuthUrl);
        }

        /// <summary>
        /// PNG (base64) of the user's email and the hub's host:port, for the phone app to register
        /// against the hub.
        /// </summary>
        public static string GenerateQRCodePhoneApp(string email, string hubDetails)
        {
            return QRCodeAsString(JsonConvert.SerializeObject(new { Email = email, Hub = hubDetails }));
        }

        private static string QRCodeAsString(string text)
        {
            using (QRCoder.QRCode qrCode = new QRCoder.QRCode(new QRCodeGenerator().CreateQrCode(text, QRCodeGenerator.ECCLevel.Q)))
            using (MemoryStream ms = new MemoryStream())
            {
                qrCode.GetGraphic(20).Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                ms.Position = 0;
                return Convert.ToBase64String(ms.ToArray());
            }
        }
    }
}
