using System;
using Common = GateKeeper.Common;

namespace GateKeeper.Setup.Windows
{
    /// <summary>
    /// Static wizard state shared by every page for the life of the process.
    /// </summary>
    public class SetupInformation
    {
        public static TokenLocation TokenLocation { get; set; }
        public static Orientation TokenOrientation { get; set; }
        public static SensorLocation SensorLocation { get; set; }
        public static Orientation SensorOrientation { get; set; }
        /// <summary>
        /// Set by FinishPage's calculation and turned into both the lock and unlock values.
        /// </summary>
        public static Range Range { get; set; }
        public static Range LockRange { get; set; }
        public static Range UnlockRange { get; set; }
        /// <summary>
        /// Null until MainWindow has loaded; FinishPage reads the policy flags from it.
        /// </summary>
        public static Common.Settings Settings { get; set; }
    }

    /// <summary>
    /// Lock and Unlock use 0 Close, 1 Normal, 2 Far.
    /// </summary>
    public class RangeValues
    {
        public int Lock { get; set; }
        public int Unlock { get; set; }
    }
}
