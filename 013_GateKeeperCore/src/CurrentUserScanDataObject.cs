using GateKeeper.Common;
using System;

namespace GateKeeper.Core
{
    /// <summary>
    /// The latest decision and probabilities one adapter reported for the current user's key.
    /// </summary>
    internal class CurrentUserScanDataObject
    {
        public DecisionType RSSI { get; }
        public MotionType Motion { get; }
        public double RSSIProbability { get; }
        public double MotionProbability { get; }
        public DateTime Time { get; }

        public CurrentUserScanDataObject(DecisionType rssi, MotionType motion, double rssiProbability, double motionProbability, DateTime time)
        {
            RSSI = rssi;
            Motion = motion;
            RSSIProbability = rssiProbability;
            MotionProbability = motionProbability;
            Time = time;
        }
    }

    /// <summary>
    /// A recorded lock or unlock decision for a key, uploaded to the hub; Decision is a DecisionType number.
    /// </summary>
    public class ScanDto
    {
        public DateTime DateTime { get; set; }
        public string DeviceAddress { get; set; }
        public int Decision { get; set; }
    }
}
