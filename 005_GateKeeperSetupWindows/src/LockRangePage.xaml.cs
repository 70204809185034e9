/*
 * Wizard step for choosing a lock range into SetupInformation.LockRange. No button starts checked.
 * Next stores the last checked of Near, Mid and Far, so Far wins if several are checked, and goes
 * to FinishPage. Back returns to UnlockRangePage.
 */
using System.Windows;
using System.Windows.Controls;

namespace GateKeeper.Setup.Windows
{
    /// <summary>
    /// Interaction logic for LockRangePage.xaml
    /// </summary>
    public partial class LockRangePage : Page
    {
        public LockRangePage()
        {
            InitializeComponent();

            Near.IsChecked = false;
            Mid.IsChecked = false;
            Far.IsChecked = false;
        }

        private void prevButton_Click(object sender, RoutedEventArgs e)
        {
            NavigationService.Navigate(new UnlockRangePage());
        }

        private void nextButton_Click(object sender, RoutedEventArgs e)
        {
            // With nothing checked, LockRange keeps its earlier value, such as the Mid default set
            // by MainWindow.
            if (Near.IsChecked.Value)
            {
                SetupInformation.LockRange = Range.Near;
            }
            if (Mid.IsChecked.Value)
            {
                SetupInformation.LockRange = Range.Mid;
            }
            if (Far.IsChecked.Value)
            {
                SetupInformation.LockRange = Range.Far;
            }

            NavigationService.Navigate(new FinishPage());
        }
    }
}
