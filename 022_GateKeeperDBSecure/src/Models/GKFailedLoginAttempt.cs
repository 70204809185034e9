/*
 * One failed login stored as its own record, stamped with local time when constructed.
 */
using LiteDB;
using System;

namespace GateKeeper.DBSecure.Models
{
    public class GKFailedLoginAttempt : IGKEntity
    {
        [BsonId]
        public Guid ID { get; set; } = Guid.NewGuid();

        public DateTime Time { get; set; } = DateTime.Now;
    }
}
