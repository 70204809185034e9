/*
 * Defines the reply to a credential lookup: a response code, optional message and help text, the
 * matching credentials, and a super-user flag.
 */
using System.Collections.Generic;

namespace GateKeeper.Common
{
    /// <summary>
    /// Response from Find Credentials sent to CP dll
    /// </summary>
    public class CPFindCredentialsResponse
    {
        public LoginResponseCode ResponseCode { get; set; }
        public string Message { get; set; } = null;
        public string Help { get; set; } = null;
        /// <summary>
        /// Starts as an empty list rather than null, so a reply with no matches still has a list.
        /// </summary>
        public List<CPFindCredentialsResponseCredential> Credentials { get; set; } = new List<CPFindCredentialsResponseCredential>();
        public bool SuperUser { get; set; } = false;
    }

    public class CPFindCredentialsResponseCredential : FindCredentialsResponseCredentialBase
    {
    }
}
