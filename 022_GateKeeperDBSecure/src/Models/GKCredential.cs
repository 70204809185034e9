/*
 * One credential of a given CredentialType for a user: domain, username, byte-array password and
 * secret, free-form Meta and an optional parent credential ID.
 */
using GateKeeper.Common;
using LiteDB;
using System;

namespace GateKeeper.DBSecure.Models
{
    public class GKCredential : IGKEntity
    {
        [BsonId]
        public Guid ID { get; set; } = Guid.NewGuid();

        public CredentialType Type { get; set; }

        public string Domain { get; set; }

        public string Username { get; set; }

        public byte[] Password { get; set; }

        public byte[] Secret { get; set; }

        public string Meta { get; set; }

        public Guid? ParentCredentialId { get; set; }

        public Guid UserID { get; set; }


        /// <summary>
        /// Not stored; only UserID is persisted, so this stays null after a load until code sets
        /// it.
        /// </summary>
        [BsonIgnore]
        public GKUser GKUser { get; set; }
    }
}
