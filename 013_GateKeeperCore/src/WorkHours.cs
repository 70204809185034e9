using System;

namespace GateKeeper.Core
{
    /// <summary>
    /// Represents a work shift.
    /// </summary>
    internal class WorkHours
    {
        /// <summary>
        /// Day of the shift.
        /// </summary>
        public string Day { get; set; }
        /// <summary>
        /// Start time of the shift.
        /// </summary>
        public TimeSpan StartTime { get; set; }
        /// <summary>
        /// Length of the shift in hours.
        /// </summary>
        public double Hours { get; set; }
    }
}
