using System;
using System.Net;

namespace GateKeeper.Common
{
    /// <summary>
    /// Plain settable DTO; any property may be null or default if unset.
    /// </summary>
    public class LoginResponse
    {
        public Guid UserID { get; set; }
        /// <summary>
        /// The retail service (037) names UserID ID: the login's id, which the credential provider
        /// hands back when it updates that login's password.
        /// </summary>
        public Guid ID { get { return UserID; } set { UserID = value; } }
        public NetworkCredential Credential { get; set; }
        public string Message { get; set; }
    }
}
