using System;

namespace GateKeeper.Common
{
    /// <summary>
    /// A user's stored credential as the clients see it.
    /// </summary>
    public class Credential
    {
        public Guid ID { get; set; }
        public CredentialType Type { get; set; }
        public string Username { get; set; }
        public string Domain { get; set; }
        public string Password { get; set; }
    }
}
