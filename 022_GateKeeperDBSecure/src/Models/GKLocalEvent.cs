/*
 * A local log message with a free-form string Type, stamped with local time at construction.
 */
using LiteDB;
using System;

namespace GateKeeper.DBSecure.Models
{
    public class GKLocalEvent : IGKEntity
    {
        [BsonId]
        public Guid ID { get; set; } = Guid.NewGuid();

        public DateTime Time { get; set; } = DateTime.Now;
        public string Message { get; set; }
        public string Type { get; set; }
    }
}
