using System;

namespace GateKeeper.Common
{
    /// <summary>
    /// IDs here are strings, unlike the Guid IDs in ConnectCredentialDto, and Type is an int rather
    /// than DeviceType. Any conversion is up to the caller.
    /// </summary>
    public class RegisterTokenDto
    {
        /// <summary>
        /// Unique Id that identifies the user
        /// </summary>
        public string? UserID { get; set; }
        /// <summary>
        /// Email address that identifies the user
        /// </summary>
        public string? Email { get; set; }
        /// <summary>
        /// ID that identifies the device
        /// </summary>
        public string? DeviceID { get; set; }
        /// <summary>
        /// Serial number to identify the device being used.
        /// </summary>
        public string? SerialNumber { get; set; }
        /// <summary>
        /// The type of device being used.
        /// </summary>
        public int Type { get; set; }
        /// <summary>
        /// The cryptographic token that holds a secret key.
        /// </summary>
        public string? SecureKey { get; set; }
        public string? Pin { get; set; }
    }
}
