/*
 * Plain request types built only from auto-properties, with no logic or validation, so each is a
 * shape for values that other code fills and reads. Most carry a CredUI flag set to false at
 * creation, and the two login types add a Background flag that also starts false. One type extends
 * another to reuse its fields.
 */
using System;
using System.Net;

namespace GateKeeper.Common
{
    public class CPUpdateCredentialDto
    {
        public bool CredUI { get; set; } = false;
        /// <summary>
        /// Guid is a value type, so an unset ID holds the default Guid rather than null.
        /// </summary>
        public Guid CredentialID { get; set; }
        /// <summary>
        /// NetworkCredential from System.Net bundles user name, password and domain in one object,
        /// and this property stays null until assigned.
        /// </summary>
        public NetworkCredential Credential { get; set; }
    }

    public class CPUpdatePinDto
    {
        public bool CredUI { get; set; } = false;
        public Guid DeviceID { get; set; }
        public string OldPin { get; set; }
        public string NewPin { get; set; }
    }

    public class CPBluetoothLoginDto
    {
        public bool CredUI { get; set; } = false;
        public bool Background { get; set; } = false;
        public string Pin { get; set; }
        public string TouchedDeviceId { get; set; }
        public string QuickUnlockDeviceId { get; set; }
    }

    public class CPSmartCardLoginDto
    {
        public bool CredUI { get; set; } = false;
        public bool Background { get; set; } = false;
        public string Pin { get; set; }
        public string DeviceID { get; set; }
        /// <summary>
        /// Unassigned, this holds DateTime.MinValue, since DateTime is a value type.
        /// </summary>
        public DateTime LastScanned { get; set; }
    }

    public class CPValidateOTPDto
    {
        public bool CredUI { get; set; } = false;
        public Guid UserID { get; set; }
        public string Code { get; set; }
    }

    public class CPAdminOrRecoveryCodeAccessDto
    {
        public string Password { get; set; }
        public bool CredUI { get; set; } = false;
    }

    public class CPLsaValidatePasswordDto
    {
        public string Username { get; set; }
        public string Domain { get; set; }
        public string Password { get; set; }
    }

    /// <summary>
    /// Inherits Username, Domain and Password, adding only NewPassword.
    /// </summary>
    public class CPLsaChangePasswordDto : CPLsaValidatePasswordDto
    {
        public string NewPassword { get; set; }
    }

    public class CPResetPinDto
    {
        public bool CredUI { get; set; } = false;
        public Guid UserID { get; set; }
        public Guid DeviceID { get; set; }
        public string NewPin { get; set; }
    }

    public class CPSecureKeyExchangeDto
    {
        public bool CredUI { get; set; } = false;
        public Guid UserID { get; set; }
        public Guid DeviceID { get; set; }
    }

    public class CPTokenOwnershipDto
    {
        public bool CredUI { get; set; } = false;
        public Guid UserID { get; set; }
        public string DeviceIdentifier { get; set; }
    }

    public class CPRequestOtpViaHubDto
    {
        public Guid UserID { get; set; }
        /// <summary>
        /// Method is a plain int, so unset it is 0, and no range is enforced here.
        /// </summary>
        public int Method { get; set; }
    }
}
