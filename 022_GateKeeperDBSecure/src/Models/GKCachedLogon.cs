/*
 * Cached logon for a domain user: a password verifier in bytes plus UTC times of the last
 * successful logon and the last access.
 */
using LiteDB;
using System;

namespace GateKeeper.DBSecure.Models
{
    public class GKCachedLogon: IGKEntity
    {
        [BsonId]
        public Guid ID { get; set; } = Guid.NewGuid();

        public string Domain { get; set; }

        public string Username { get; set; }

        public byte[] PasswordVerifier { get; set; }

        public DateTime LastSuccessfulLogonUtc { get; set; }

        public DateTime LastAccessUtc { get; set; }
    }
}
