using System.Collections.Generic;

namespace GateKeeper.DataService.Windows.Models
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
        public List<CredentialInfo> Credentials { get; set; } = new List<CredentialInfo>();
        public bool SuperUser { get; set; } = false;
    }
}
