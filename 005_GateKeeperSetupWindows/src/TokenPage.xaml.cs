/*
 * Wizard step for where the token is worn and which way it faces. The constructor clears both
 * radio groups and checks the buttons that match SetupInformation, so coming back shows earlier
 * answers. Next copies the checked buttons into SetupInformation and opens ComputerPage. Back
 * opens WelcomePage without saving anything.
 */
using System.Windows;
using System.Windows.Controls;

namespace GateKeeper.Setup.Windows
{
    /// <summary>
    /// Interaction logic for TokenPage.xaml
    /// </summary>
    public partial class TokenPage : Page
    {
        public TokenPage()
        {
            InitializeComponent();

            // Clearing first leaves at most one checked button per group after the switches; an
            // unlisted stored value leaves its group empty.
            Lanyard.IsChecked = false;
            Badge.IsChecked = false;
            Belt.IsChecked = false;
            Pocket.IsChecked = false;

            Left.IsChecked = false;
            Right.IsChecked = false;
            Center.IsChecked = false;

            // MainWindow seeds Lanyard and Center, so a first visit shows those two checked.
            switch (SetupInformation.TokenLocation)
            {
                case TokenLocation.Lanyard:
                    Lanyard.IsChecked = true;
                    break;
                case TokenLocation.Badge:
                    Badge.IsChecked = true;
                    break;
                case TokenLocation.Belt:
                    Belt.IsChecked = true;
                    break;
                case TokenLocation.Pocket:
                    Pocket.IsChecked = true;
                    break;
            }

            switch (SetupInformation.TokenOrientation)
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
            // The checks run in order, so if several were checked the last wins: Pocket over Belt
            // over Badge over Lanyard. With none checked, TokenLocation keeps its old value.
            if (Lanyard.IsChecked.Value)
            {
                SetupInformation.TokenLocation = TokenLocation.Lanyard;
            }

            if (Badge.IsChecked.Value)
            {
                SetupInformation.TokenLocation = TokenLocation.Badge;
            }

            if (Belt.IsChecked.Value)
            {
                SetupInformation.TokenLocation = TokenLocation.Belt;
            }

            if (Pocket.IsChecked.Value)
            {
                SetupInformation.TokenLocation = TokenLocation.Pocket;
            }

            // Orientation follows the same rule, with Center tested last so it beats Left and
            // Right.
            if (Left.IsChecked.Value)
            {
                SetupInformation.TokenOrientation = Orientation.Left;
            }

            if (Right.IsChecked.Value)
            {
                SetupInformation.TokenOrientation = Orientation.Right;
            }

            if (Center.IsChecked.Value)
            {
                SetupInformation.TokenOrientation = Orientation.Center;
            }

            NavigationService.Navigate(new ComputerPage());
        }

        private void prevButton_Click(object sender, RoutedEventArgs e)
        {
            NavigationService.Navigate(new WelcomePage());
        }
    }
}
