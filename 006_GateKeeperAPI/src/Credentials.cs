using System;
using System.Collections.Generic;

namespace GateKeeper.API
{
    /// <summary>
    /// The credentials the service found for a PIN.
    /// </summary>
    public class FindCredentialsInfo
    {
        public List<CredentialInfo> Credentials { get; set; }
    }

    /// <summary>
    /// Identifies one credential of one user's device.
    /// </summary>
    public class CredentialInfo
    {
        public Guid CredentialID { get; set; }
        public Guid UserID { get; set; }
        public Guid DeviceID { get; set; }
    }

    /// <summary>
    /// The user connected by a login.
    /// </summary>
    public class UserCredential
    {
        public UserInfo Info { get; set; }
    }
}
