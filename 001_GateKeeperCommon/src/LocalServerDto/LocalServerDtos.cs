using System;
using System.Collections.Generic;

namespace GateKeeper.Common
{
    // The clients name these two as GateKeeper.Common types.
    /// <summary>
    /// A credential created or updated by a client.
    /// </summary>
    public class UpdateCredentialDto
    {
        public Guid ID { get; set; }
        public CredentialType Type { get; set; }
        public string Username { get; set; }
        public string Domain { get; set; }
        public string Password { get; set; }
        public string Data { get; set; }
        public bool Validate { get; set; }
        public string Meta { get; set; }
    }

    public class CredentialFeature
    {
        public string Key { get; set; }
        public string Value { get; set; }
    }
}

namespace GateKeeper.Common.LocalServerDto
{
    public class GuidListDto
    {
        public List<Guid> Ids;
    }

    public class FeedbackDto
    {
        public string Email { get; set; }
        public string Body { get; set; }
    }

    /// <summary>
    /// A device and user to register; Type is a DeviceType number.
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

    public class NearbyDeviceInfoDto
    {
        public string DeviceID { get; set; }
        public DeviceType DeviceType { get; set; }
        public int RSSI { get; set; }
        public string Serial { get; set; }
        public bool Registered { get; set; }
    }

    public class CreateDeviceDto
    {
        public string DeviceID { get; set; }
        public string SerialNumber { get; set; }
        public int Type { get; set; }
        public string Pin { get; set; }
        public string SecureKey { get; set; }
    }

    public class ChangeADCredentialDto
    {
        public Guid ID { get; set; }
        public string OldPassword { get; set; }
        public string NewPassword { get; set; }
    }

    public class UpdateUserDto
    {
        public Guid UserID { get; set; }
        public string Name { get; set; }
        public string Email { get; set; }
        public string Phone { get; set; }
        public string EmployeeId { get; set; }
    }

    public class GateKeeperUser
    {
        public Guid ID { get; set; }
        public string Email { get; set; }
        public string Name { get; set; }
        public byte[] Secret { get; set; }
        public bool OTPVerified { get; set; }
    }

    public class UserToken
    {
        public string Token { get; set; }
    }

    public class UserRecoveryCode
    {
        public string RecoveryCode { get; set; }
    }

    public class UserHubIdpSessionId
    {
        public string HubIdpSessionId { get; set; }
    }

    public class SamlAssertionResponse
    {
        public string Username { get; set; }
        public string SamlAssertion { get; set; }
    }

    /// <summary>
    /// The password manager's matching rules, one list per kind.
    /// </summary>
    public class PwdMgrRules
    {
        public List<string> UsernameMatchers { get; set; }
        public List<string> UsernameExceptions { get; set; }
        public List<string> PasswordMatchers { get; set; }
        public List<string> PasswordExceptions { get; set; }
        public List<string> OtpMatchers { get; set; }
        public List<string> OtpExceptions { get; set; }
        public List<string> ExcludeURLs { get; set; }
    }
}
