/*
 * First wizard page: Next opens TokenPage, and Cancel closes whichever window hosts the page,
 * ending setup without saving anything.
 */
using System.Windows;
using System.Windows.Controls;

namespace GateKeeper.Setup.Windows
{
    /// <summary>
    /// Interaction logic for WelcomePage.xaml
    /// </summary>
    public partial class WelcomePage : Page
    {
        public WelcomePage()
        {
            InitializeComponent();
        }

        private void nextButton_Click(object sender, RoutedEventArgs e)
        {
            NavigationService.Navigate(new TokenPage());
        }
        private void cancelButton_Click(object sender, RoutedEventArgs e)
        {
            Window.GetWindow(this).Close();
        }
    }
}
