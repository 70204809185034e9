/*
 * Wizard step for choosing an unlock range into SetupInformation.UnlockRange. No button starts
 * checked. Next keeps the last checked of Near, Mid and Far and opens LockRangePage. Back returns
 * to ComputerPage.
 */
using System.Windows;
using System.Windows.Controls;

namespace GateKeeper.Setup.Windows
{
    /// <summary>
    /// Interaction logic for UnlockRangePage.xaml
    /// </summary>
    public partial class UnlockRangePage : Page
    {
        public UnlockRangePage()
        {
            InitializeComponent();

            Near.IsChecked = false;
            Mid.IsChecked = false;
            Far.IsChecked = false;
        }

        private void prevButton_Click(object sender, RoutedEventArgs e)
        {
            NavigationService.Navigate(new ComputerPage());
        }

        private void nextButton_Click(object sender, RoutedEventArgs e)
        {
            // If nothing is checked, UnlockRange keeps its earlier value, such as the Mid default
            // from MainWindow.
            if (Near.IsChecked.Value)
            {
                SetupInformation.UnlockRange = Range.Near;
            }
            if (Mid.IsChecked.Value)
            {
                SetupInformation.UnlockRange = Range.Mid;
            }
            if (Far.IsChecked.Value)
            {
                SetupInformation.UnlockRange = Range.Far;
            }

            NavigationService.Navigate(new LockRangePage());
        }
    }
}
