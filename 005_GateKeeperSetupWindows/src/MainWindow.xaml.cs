/*
 * Hosts the wizard in a frame and starts it once the window has loaded. It seeds SetupInformation
 * with default choices, fetches the current settings through the data service, and only then
 * navigates to WelcomePage.
 */
using System.Threading;
using System.Windows;

namespace GateKeeper.Setup.Windows
{
    // Inside the namespace, so that the alias is found before the namespace GateKeeper.DataService.
    using DataService = GateKeeper.DataService.Windows.APICalls;

    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            this.Loaded += MainWindow_Loaded;
        }

        private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            SetupInformation.TokenLocation = TokenLocation.Lanyard;
            SetupInformation.SensorLocation = SensorLocation.Monitor;
            SetupInformation.TokenOrientation = Orientation.Center;
            SetupInformation.SensorOrientation = Orientation.Center;
            SetupInformation.LockRange = Range.Mid;
            SetupInformation.UnlockRange = Range.Mid;
            SetupInformation.Range = Range.Mid;

            // Awaiting here before navigating means every page, including FinishPage, finds
            // Settings already filled in.
            SetupInformation.Settings = (await DataService.GetSettings()).Data;

            mainFrame.NavigationService.Navigate(new WelcomePage());
        }
    }
}
