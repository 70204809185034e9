using System;
using System.Collections.Generic;

namespace GateKeeper.Common
{
    /// <summary>
    /// Response from Find Credentials sent to CP dll
    /// </summary>
    public class FindCredentialsInfo
    {
        public LoginResponseCode ResponseCode { get; set; }
        public string Message { get; set; } = null;
        public string Help { get; set; } = null;
        /// <summary>
        /// Starts empty, so a response built without matches has an empty list, not null.
        /// </summary>
        public List<FindCredentialInfo> Credentials { get; set; } = new List<FindCredentialInfo>();
        public bool SuperUser { get; set; } = false;
    }

    /// <summary>
    /// One credential found for a PIN: whose it is and whether its PIN has expired.
    /// </summary>
    public class FindCredentialInfo
    {
        public Guid UserID { get; set; }
        public Guid DeviceID { get; set; }
        public Guid CredentialID { get; set; }
        public string DisplayName { get; set; }
        public bool PINExpired { get; set; }
    }
}
