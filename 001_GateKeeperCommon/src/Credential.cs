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
        public byte[] PasswordBytes { get; set; }
        public byte[] Secret { get; set; }
        public string Data { get; set; }
        public string OTP { get; set; }
        public string Meta { get; set; }
        public Guid? ParentCredentialId { get; set; }
    }
}
