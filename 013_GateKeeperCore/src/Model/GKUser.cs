/*
 * Represents a user account with its devices and credentials, and generates the account's TOTP
 * code from the encrypted Secret, decrypted through Manager.Instance.Native.
 */
using OtpNet;
using Serilog;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace GateKeeper.Core.Model
{
    public class GKUser
    {
        [Key]
        public Guid ID { get; set; } = Guid.NewGuid();
        public int Serial { get; set; }
        public string Name { get; set; }
        public string Email { get; set; }
        public string Phone { get; set; }
        public string PhoneExt { get; set; }
        public byte[] Secret { get; set; }
        public byte[] RecoveryHash { get; set; }
        public bool OTPVerified { get; set; }

        /// <summary>
        /// Both collections start empty, so a newly constructed user can be added to without null
        /// checks.
        /// </summary>
        public ICollection<GKDevice> Devices { get; set; } = new List<GKDevice>();
        public ICollection<GKCredential> Credentials { get; set; } = new List<GKCredential>();

        public string GenerateOTP(DateTime? currentTime = null)
        {
            try
            {
                // Spaces are stripped from the decrypted secret before Base32 decoding; a given
                // currentTime is converted to UTC first.
                var totp = new Totp(Base32Encoding.ToBytes(Manager.Instance.Native.Decrypt(Secret).Replace(" ", "")));
                if (currentTime != null)
                    return totp.ComputeTotp(currentTime.Value.ToUniversalTime());
                else
                    return totp.ComputeTotp();
            }
            catch (Exception e)
            {
                Log.Warning(e, "Failed to generate otp");
                // Unlike GKCredential.GenerateOTP, failure here returns null, so callers must
                // handle null rather than an empty string.
                return null;
            }
        }
    }
}
