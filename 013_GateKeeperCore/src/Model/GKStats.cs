/*
 * Holds running totals and per-day counters for locks, unlocks, keystrokes saved and secured
 * minutes, plus the time the daily counters were last accumulated.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace GateKeeper.Core.Model
{
    public class GKStats
    {
        [Key]
        public Guid ID { get; set; } = Guid.NewGuid();
        /// <summary>
        /// Defaults to local time at construction.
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
