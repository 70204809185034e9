/*
 * Wizard step that records where the sensor sits and which way it faces. The constructor shows the
 * current SetupInformation values by clearing every radio button and checking the matching one, so
 * returning to this page keeps earlier choices. Next copies the checked buttons back into
 * SetupInformation and moves to FinishPage. Back goes to TokenPage without saving.
 */
using System.Windows;
using System.Windows.Controls;

namespace GateKeeper.Setup.Windows
{
    /// <summary>
    /// Interaction logic for ComputerPage.xaml
    /// </summary>
    public partial class ComputerPage : Page
    {
        public ComputerPage()
        {
            InitializeComponent();

            // Everything is cleared first so that, after the switches below, at most one button
            // per group is checked; a stored value outside the listed cases leaves its group
            // blank.
            Monitor.IsChecked = false;
            AboveDesk.IsChecked = false;
            BelowDesk.IsChecked = false;
            Obstructed.IsChecked = false;

            Left.IsChecked = false;
            Right.IsChecked = false;
            Center.IsChecked = false;

            switch (SetupInformation.SensorLocation)
            {
                case SensorLocation.Monitor:
                    Monitor.IsChecked = true;
                    break;
                case SensorLocation.AboveDesk:
                    AboveDesk.IsChecked = true;
                    break;
                case SensorLocation.BelowDesk:
                    BelowDesk.IsChecked = true;
                    break;
                case SensorLocation.Obstructed:
                    Obstructed.IsChecked = true;
                    break;
            }

            switch (SetupInformation.SensorOrientation)
            {
                case Orientation.Left:
                    Left.IsChecked = true;
                    break;
                case Orientation.Center:
                    Center.IsChecked = true;
                    break;
                case Orientation.Right:
                    Right.IsChecked = true;
                    break;
            }
        }
        private void nextButton_Click(object sender, RoutedEventArgs e)
        {
            // The checks run in order, so if several buttons were checked the last one wins, which
            // makes Obstructed beat the others; if none is checked, the stored SensorLocation
            // keeps its earlier value.
            if (Monitor.IsChecked.Value)
            {
                SetupInformation.SensorLocation = SensorLocation.Monitor;
            }
            if (AboveDesk.IsChecked.Value)
            {
                SetupInformation.SensorLocation = SensorLocation.AboveDesk;
            }
            if (BelowDesk.IsChecked.Value)
            {
                SetupInformation.SensorLocation = SensorLocation.BelowDesk;
            }
            if (Obstructed.IsChecked.Value)
            {
                SetupInformation.SensorLocation = SensorLocation.Obstructed;
            }

            // Orientation follows the same rule: Center is tested last and beats Left or Right,
            // and with no selection the old value stays.
            if (Left.IsChecked.Value)
            {
                SetupInformation.SensorOrientation = Orientation.Left;
            }
            if (Right.IsChecked.Value)
            {
                SetupInformation.SensorOrientation = Orientation.Right;
            }
            if (Center.IsChecked.Value)
            {
                SetupInformation.SensorOrientation = Orientation.Center;
            }
            NavigationService.Navigate(new FinishPage());
        }

        private void prevButton_Click(object sender, RoutedEventArgs e)
        {
            NavigationService.Navigate(new TokenPage());
        }
    }
}
