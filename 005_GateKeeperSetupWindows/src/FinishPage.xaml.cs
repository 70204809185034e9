using GateKeeper.Setup.Windows.Extensions;
using System.Windows;
using System.Windows.Controls;
using DataService = GateKeeper.DataService.Windows.APICalls;

namespace GateKeeper.Setup.Windows
{
    /// <summary>
    /// Interaction logic for FinishPage.xaml
    /// </summary>
    public partial class FinishPage : Page
    {
        /// <summary>
        /// Computed once in the constructor; Save writes exactly these values.
        /// </summary>
        private RangeValues RangeValues;
        public FinishPage()
        {
            InitializeComponent();

            // Compute the recommendation from the answers first, then adjust it for policy-fixed
            // settings. Settings must not be null here.
            RangeValues = CalculateLockAndUnlockRange();
            RangeValues = ValidateRangeConditions(SetupInformation.Settings, RangeValues);

            TokenLocation.Content = "Token Location: " + SetupInformation.TokenLocation.GetDisplayName()
                                    + ", " + SetupInformation.TokenOrientation.GetDisplayName();
            SensorLocation.Content = "Sensor Location: " + SetupInformation.SensorLocation.GetDisplayName()
                                    + ", " + SetupInformation.SensorOrientation.GetDisplayName();

            // 0, 1 and 2 name Close, Normal and Far. Any other lock value reads "Out of Range
            // Only", though the calculation only yields 0 to 2.
            var lockRangeName = RangeValues.Lock == 0 ? "Close" : RangeValues.Lock == 1 ? "Normal" :
                RangeValues.Lock == 2 ? "Far" : "Out of Range Only";

            // Any unlock value other than 0 or 1 is shown as Far.
            var unlockRangeName = RangeValues.Unlock == 0 ? "Close" : RangeValues.Unlock == 1 ? "Normal" : "Far";

            Range.Content = "Recommended Settings: Lock (" + lockRangeName + ") & Unlock (" + unlockRangeName + ")";
        }
        private async void saveButton_Click(object sender, RoutedEventArgs e)
        {
            // A setting fixed by policy is not written. Values are sent as integer strings, e.g.
            // "2".
            if (!SetupInformation.Settings.LockRangePolicy)
                await DataService.SetSetting("LockRange", RangeValues.Lock.ToString());
            System.Threading.Thread.Sleep(100);// wait 100 milliseconds to get good database insert access
            if (!SetupInformation.Settings.UnlockRangePolicy)
                await DataService.SetSetting("UnlockRange", RangeValues.Unlock.ToString());
            System.Threading.Thread.Sleep(100);// wait 100 milliseconds to get good database insert access

            // This is the only window, so closing it ends the application under WPF's default
            // shutdown mode.
            Application.Current.MainWindow.Close();
        }

        private void prevButton_Click(object sender, RoutedEventArgs e)
        {
            // Returns to ComputerPage, the page that leads here.
            NavigationService.Navigate(new ComputerPage());
        }

        /// <summary>
        /// Maps token and sensor placement to one Range, then to equal lock and unlock values: Near
        /// 0, Mid 1, Far 2. For example, Belt with BelowDesk gives Near, so Lock 0 and Unlock 0.
        /// This also overwrites SetupInformation.Range.
        /// </summary>
        private RangeValues CalculateLockAndUnlockRange()
        {
            int lockValue = 1;
            int unlockValue = 1;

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

            // A pocket token or an obstructed sensor always ends at Far (2) for both values,
            // whatever the switches set.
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
        /// Changes the passed object and returns it. A Close (0) lock fixed by policy lowers a Far
        /// (2) unlock to Normal (1). A Far (2) unlock fixed by policy raises a Close (0) lock to
        /// Normal (1).
        /// </summary>
        private RangeValues ValidateRangeConditions(Common.Settings settings, RangeValues range)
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
}
