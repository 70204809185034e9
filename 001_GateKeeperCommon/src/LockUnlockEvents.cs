/*
 * Pairs a nearby user with a time; ToString gives the time, a comma, then the user or nothing.
 */
using System;

namespace GateKeeper.Common
{
    public class LockUnlockEvents
    {
        public NearbyUser? User { get; set; }
        public DateTime Time { get; set; }
        public override string ToString()
        {
            return Time.ToString() + ", " + User?.ToString();
        }
    }
}
