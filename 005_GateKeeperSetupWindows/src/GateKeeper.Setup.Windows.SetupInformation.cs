/*
 * Holds the wizard's answers in static properties shared by every page and turns them into a
 * recommended lock and unlock range. CalculateLockAndUnlockRange maps token and sensor placement
 * to a Range and then to numeric levels. ValidateRangeConditions then bends those levels to fit
 * settings held by policy. FinishPage calls the two methods in that order.
 */
using System;
using Common = GateKeeper.Common;

namespace GateKeeper.Setup.Windows
{
    public class SetupInformation
    {
        public static TokenLocation TokenLocation { get; set; }
        public static Orientation TokenOrientation { get; set; }
        public static SensorLocation SensorLocation { get; set; }
        public static Orientation SensorOrientation { get; set; }
        public static Range Range { get; set; }
        public static Range LockRange { get; set; }
        public static Range UnlockRange { get; set; }
        /// <summary>
        /// Filled from the data service when MainWindow loads; its range values and policy flags
        /// are read by ValidateRangeConditions and FinishPage.
        /// </summary>
        public static Common.Settings Settings { get; set; }

        /// <summary>
        /// Produces equal lock and unlock levels from the stored choices and, as a side effect,
        /// overwrites SetupInformation.Range. Pocket gives Far. Lanyard or Badge gives Near with
        /// the sensor on Monitor or AboveDesk and Mid with BelowDesk, while Belt swaps those two,
        /// and an Obstructed sensor gives Far. Example: Belt with BelowDesk gives Near, so both
        /// levels are 0.
        /// </summary>
        internal static RangeValues CalculateLockAndUnlockRange()
        {
            int lockValue = 1;
            int unlockValue = 1;

            // A token location outside these cases leaves Range at its previous value, which
            // MainWindow seeds as Mid.
            switch (SetupInformation.TokenLocation)
            {
                case GateKeeper.Setup.Windows.TokenLocation.Pocket:
                    SetupInformation.Range = GateKeeper.Setup.Windows.Range.Far;
                    break;

                case GateKeeper.Setup.Windows.TokenLocation.Lanyard:
                case GateKeeper.Setup.Windows.TokenLocation.Badge:
                    switch (SetupInformation.SensorLocation)
                    {
                        case GateKeeper.Setup.Windows.SensorLocation.Monitor:
                        case GateKeeper.Setup.Windows.SensorLocation.AboveDesk:
                            SetupInformation.Range = GateKeeper.Setup.Windows.Range.Near;
                            break;
                        case GateKeeper.Setup.Windows.SensorLocation.BelowDesk:
                            SetupInformation.Range = GateKeeper.Setup.Windows.Range.Mid;
                            break;
                        case GateKeeper.Setup.Windows.SensorLocation.Obstructed:
                            SetupInformation.Range = GateKeeper.Setup.Windows.Range.Far;
                            break;
                    }
                    break;

                case GateKeeper.Setup.Windows.TokenLocation.Belt:
                    switch (SetupInformation.SensorLocation)
                    {
                        case GateKeeper.Setup.Windows.SensorLocation.Monitor:
                        case GateKeeper.Setup.Windows.SensorLocation.AboveDesk:
                            SetupInformation.Range = GateKeeper.Setup.Windows.Range.Mid;
                            break;
                        case GateKeeper.Setup.Windows.SensorLocation.BelowDesk:
                            SetupInformation.Range = GateKeeper.Setup.Windows.Range.Near;
                            break;
                        case GateKeeper.Setup.Windows.SensorLocation.Obstructed:
                            SetupInformation.Range = GateKeeper.Setup.Windows.Range.Far;
                            break;
                    }
                    break;
            }

            // Near, Mid and Far become 0, 1 and 2; any other Range leaves the starting value of 1
            // in place.
            switch (SetupInformation.Range)
            {
                case GateKeeper.Setup.Windows.Range.Near:
                    lockValue = 0;
                    unlockValue = 0;
                    break;
                case GateKeeper.Setup.Windows.Range.Mid:
                    lockValue = 1;
                    unlockValue = 1;
                    break;
                case GateKeeper.Setup.Windows.Range.Far:
                    lockValue = 2;
                    unlockValue = 2;
                    break;
            }

            // Forces level 2 for a pocketed token or an obstructed sensor, whatever the switches
            // above produced.
            if (SetupInformation.TokenLocation == GateKeeper.Setup.Windows.TokenLocation.Pocket || SetupInformation.SensorLocation == GateKeeper.Setup.Windows.SensorLocation.Obstructed)
            {
                lockValue = 2; //far
                unlockValue = 2; //far
            }

            return new RangeValues()
            {
                Lock = lockValue,
                Unlock = unlockValue,
            };
        }

        /// <summary>
        /// Reconciles the recommendation with settings held by policy, changing the passed object
        /// in place and returning that same object. If policy holds the lock range at 0, a
        /// recommended unlock of 2 drops to 1. If policy holds the unlock range at 2, a recommended
        /// lock of 0 rises to 1. Example: policy lock 0 with a recommendation of 2/2 gives 2/1.
        /// </summary>
        internal static RangeValues ValidateRangeConditions(Common.Settings settings, RangeValues range)
        {
            if (settings.LockRange == 0 && settings.LockRangePolicy == true && range.Unlock == 2)
            {
                range.Unlock = 1;
            }

            if (settings.UnlockRangePolicy == true && settings.UnlockRange == 2 && range.Lock == 0)
            {
                range.Lock = 1;
            }

            return range;
        }
    }

    /// <summary>
    /// Lock and unlock levels as plain numbers; the code shown sets them only to 0, 1 or 2.
    /// </summary>
    public class RangeValues
    {
        public int Lock { get; set; }
        public int Unlock { get; set; }
    }
}
