/*
 * Defines a LiteDB record of usage counters keyed by a Guid. It keeps all-time totals beside daily
 * counts of locks, unlocks, keystrokes saved and minutes secured.
 */
using System;
using LiteDB;

namespace GateKeeper.DBSecure.Models
{
    public class GKStats : IGKEntity
    {
        [BsonId]
        public Guid ID { get; set; } = Guid.NewGuid();

        /// <summary>
        /// This is set from local DateTime.Now, not UTC, when the object is constructed.
        /// </summary>
        public DateTime LastDailyAccumulation { get; set; } = DateTime.Now;

        public int TotalLocks { get; set; }
        public int TotalUnlocks { get; set; }
        public int TotalKeystrokesSaved { get; set; }
        public double TotalTimeSecuredMinutes { get; set; }

        public int DailyLocks { get; set; }
        public int DailyUnlocks { get; set; }
        public int DailyKeystrokesSaved { get; set; }
        public double DailyTimeSecuredMinutes { get; set; }
    }
}
