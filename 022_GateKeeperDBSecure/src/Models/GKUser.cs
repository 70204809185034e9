/*
 * Defines the stored user record, whose device and credential lists are kept out of the document,
 * and the IGKEntity contract that gives entities a Guid ID.
 */
using LiteDB;
using System;
using System.Collections.Generic;

namespace GateKeeper.DBSecure.Models
{
    public class GKUser
    {
        [BsonId]
        public Guid ID { get; set; } = Guid.NewGuid();
        public int Serial { get; set; }
        public string Name { get; set; }
        public string Email { get; set; }
        public string EmployeeId { get; set; }
        public string Phone { get; set; }
        public string PhoneExt { get; set; }
        public byte[] Secret { get; set; }
        public byte[] RecoveryHash { get; set; }
        public bool OTPVerified { get; set; }
        public bool PhoneAppRegistered { get; set; }
        public DateTime PhoneAppRegistrationPromptDate { get; set; }
        /// <summary>
        /// BsonIgnore keeps both lists out of storage, so a user read back from LiteDB has empty
        /// lists until other code fills them.
        /// </summary>
        [BsonIgnore]
        public List<GKDevice> Devices { get; set; } = new List<GKDevice>();
        [BsonIgnore]
        public List<GKCredential> Credentials { get; set; } = new List<GKCredential>();
    }
    /// <summary>
    /// GKSettings and GKStats implement this, while GKUser has a matching ID but does not declare
    /// the interface.
    /// </summary>
    public interface IGKEntity
    {
        Guid ID { get; set; }
    }
}
