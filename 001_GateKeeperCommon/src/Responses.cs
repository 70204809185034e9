using System;
using System.Collections.Generic;

namespace GateKeeper.Common
{
    /// <summary>
    /// The credentials found for a sign-in, or why none were.
    /// </summary>
    public class FindCredentialsResponse
    {
        public LoginResponseCode ResponseCode { get; set; }
        public string Message { get; set; } = null;
        public string Help { get; set; } = null;
        public List<FindCredentialsResponseCredential> Credentials { get; set; } = new List<FindCredentialsResponseCredential>();
        public bool SuperUser { get; set; } = false;
    }

    /// <summary>
    /// The outcome of an update made for the logon screen.
    /// </summary>
    public class UpdateResponse
    {
        public bool Success { get; set; }
        public string Message { get; set; }
    }

    public class CPUpdateResponse : UpdateResponse
    {
    }

    /// <summary>
    /// The NTSTATUS codes of validating or changing a password with the local security authority.
    /// </summary>
    public class LsaValidatorResponse
    {
        public uint NtStatus { get; set; }
        public uint SubStatus { get; set; }
    }

    public class CPLsaValidatorResponse : LsaValidatorResponse
    {
    }

    /// <summary>
    /// The user and device that own a token.
    /// </summary>
    public class TokenOwnershipResponse
    {
        public Guid ID { get; set; }
        public Guid UserID { get; set; }
        public string DeviceID { get; set; }
        public DeviceType DeviceType { get; set; }
        public string SerialNumber { get; set; }
    }

    public class CPTokenOwnershipResponse : TokenOwnershipResponse
    {
    }

    /// <summary>
    /// A user found by e-mail address.
    /// </summary>
    public class FindUserByEmailResponse
    {
        public Guid ID { get; set; }
        public string Email { get; set; }
        public string Name { get; set; }
        public bool OTPVerified { get; set; }
        public bool HasOTPSecret { get; set; }
    }

    public class CPFindUserByEmailResponse : FindUserByEmailResponse
    {
    }

    public class PhoneAppQrCodeResponse
    {
        public Guid UserID { get; set; }
        public string QrCode { get; set; }
    }

    public class OtpViaHubResponse
    {
        public string Otp { get; set; }
    }
}
