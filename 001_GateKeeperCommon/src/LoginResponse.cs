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
        public NetworkCredential Credential { get; set; }
        public string Message { get; set; }
    }
}
