/*
 * Final wizard step that shows a summary and the recommended lock and unlock ranges, then saves
 * them. The constructor computes the range pair from the choices in SetupInformation, adjusts it
 * to the settings held by policy, and keeps it in a field that the Save handler later writes
 * through the data service.
 */
using GateKeeper.Setup.Windows.Extensions;
using System.Windows;
using System.Windows.Controls;

namespace GateKeeper.Setup.Windows
{
    // Inside the namespace, so that the alias is found before the namespace GateKeeper.DataService.
    using DataService = GateKeeper.DataService.Windows.APICalls;

    /// <summary>
    /// Interaction logic for FinishPage.xaml
    /// </summary>
    public partial class FinishPage : Page
    {
        private RangeValues RangeValues;
        public FinishPage()
        {
            InitializeComponent();

            // Relies on SetupInformation.Settings, which MainWindow loads before showing the first
            // page.
            RangeValues = SetupInformation.CalculateLockAndUnlockRange();
            RangeValues = SetupInformation.ValidateRangeConditions(SetupInformation.Settings, RangeValues);

            TokenLocation.Content = "Token Location: " + SetupInformation.TokenLocation.GetDisplayName()
                                    + ", " + SetupInformation.TokenOrientation.GetDisplayName();
            SensorLocation.Content = "Sensor Location: " + SetupInformation.SensorLocation.GetDisplayName()
                                    + ", " + SetupInformation.SensorOrientation.GetDisplayName();

            // Maps a numeric level to a label: 0 is Close, 1 is Normal, 2 is Far, and any other
            // lock value reads "Out of Range Only". The unlock label has no fourth case, so any
            // unlock value other than 0 or 1 reads Far.
            var lockRangeName = RangeValues.Lock == 0 ? "Close" : RangeValues.Lock == 1 ? "Normal" :
                RangeValues.Lock == 2 ? "Far" : "Out of Range Only";

            var unlockRangeName = RangeValues.Unlock == 0 ? "Close" : RangeValues.Unlock == 1 ? "Normal" : "Far";

            Range.Content = "Recommended Settings: Lock (" + lockRangeName + ") & Unlock (" + unlockRangeName + ")";
        }
        private async void saveButton_Click(object sender, RoutedEventArgs e)
        {
            // A range is written only when its policy flag is false, so values held by policy are
            // left untouched.
            if (!SetupInformation.Settings.LockRangePolicy)
                await DataService.SetSetting("LockRange", RangeValues.Lock.ToString());
            System.Threading.Thread.Sleep(100);// wait 100 milliseconds to get good database insert access
            if (!SetupInformation.Settings.UnlockRangePolicy)
                await DataService.SetSetting("UnlockRange", RangeValues.Unlock.ToString());
            System.Threading.Thread.Sleep(100);// wait 100 milliseconds to get good database insert access

            Application.Current.MainWindow.Close();
        }

        private void prevButton_Click(object sender, RoutedEventArgs e)
        {
            NavigationService.Navigate(new ComputerPage());
        }
    }
}
