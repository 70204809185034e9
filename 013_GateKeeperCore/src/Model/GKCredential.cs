/*
 * Stores one user credential with encrypted Password and Secret bytes, and derives a flag and
 * one-time codes by decrypting Secret through Manager.Instance.Native.
 */
using GateKeeper.Common;
using OtpNet;
using Serilog;
using System;
using System.ComponentModel.DataAnnotations;

namespace GateKeeper.Core.Model
{
    public class GKCredential
    {
        [Key]
        public Guid ID { get; set; } = Guid.NewGuid();
        public CredentialType Type { get; set; }
        public string Domain { get; set; }
        public string Username { get; set; }
        public byte[] Password { get; set; }
        public byte[] Secret { get; set; }
        public string Meta { get; set; }
        public Guid UserID { get; set; }
        public Guid? ParentCredentialId { get; set; }

        /// <summary>
        /// True only when Secret is set and decrypts to "azuread" in any letter case.
        /// </summary>
        public bool IsAzureAD => Secret != null &&  Manager.Instance.Native.Decrypt(Secret).ToLower() == "azuread";

        public virtual GKUser GKUser { get; set; }

        public string GenerateOTP(DateTime? internetTime = null)
        {
            // Non-OTP credentials return an empty string rather than a code.
            if (Type != CredentialType.Otp)
            {
                return "";
            }

            try
            {
                // Spaces are removed before Base32 decoding, so a secret stored in groups such as
                // "JBSW Y3DP" decodes the same as one stored without spaces.
                var totp = new Totp(Base32Encoding.ToBytes(Manager.Instance.Native.Decrypt(Secret).Replace(" ", "")));

                // A supplied time is converted to UTC first; otherwise the library's own clock is
                // used.
                if (internetTime != null)
                    return totp.ComputeTotp(((System.DateTime)internetTime).ToUniversalTime());
                else
                    return totp.ComputeTotp();
            }
            catch (Exception e)
            {
                // Any failure, including a secret that is not valid Base32, also yields an empty
                // string.
                Log.Warning(e, "Failed to generate otp");
                return "";
            }
        }
    }
}
