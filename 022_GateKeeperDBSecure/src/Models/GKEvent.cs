/*
 * An event of a given EventType with optional user, device and credential IDs and free-form Data.
 * Time defaults to local time at construction.
 */
using GateKeeper.Common;
using LiteDB;
using System;

namespace GateKeeper.DBSecure.Models
{
    public class GKEvent : IGKEntity
    {
        [BsonId]
        public Guid ID { get; set; } = Guid.NewGuid();

        public DateTime Time { get; set; } = DateTime.Now;

        public EventType EventType { get; set; }

        public Guid? UserID { get; set; }

        public Guid? DeviceID { get; set; }

        public Guid? CredentialID { get; set; }

        public string Data { get; set; }
    }
}
