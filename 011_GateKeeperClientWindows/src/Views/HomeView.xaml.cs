/*
 * Code-behind for the home screen. It creates a HomeViewModel as its data context, and its buttons
 * open drawers or the connect dialog. Each drawer is constructed and then discarded, while the
 * dialog is shown through ShowDialog. Dispose releases the view model once.
 */
using GateKeeper.Native.Windows;
using GateKeeper.Client.Windows.ViewModels;
using GateKeeper.Client.Windows.Views.Drawers;
using GateKeeper.Client.Windows.Views.FormDialogs;
using HandyControl.Controls;
using HandyControl.Data;
using System.Windows;
using System.Windows.Controls;

namespace GateKeeper.Client.Windows.Views
{
    /// <summary>
    /// Interaction logic for HomeView.xaml
    /// </summary>
    public partial class HomeView : UserControl
    {
        private HomeViewModel? _homeViewModel;
        private string GrowlToken = "HomeView";
        public HomeView()
        {
            InitializeComponent();
            _homeViewModel = new HomeViewModel();
            this.DataContext = _homeViewModel;
        }

        private void AllSettings_Click(object sender, RoutedEventArgs e)
        {
            // No tab index is passed, so it takes the default of 0 and the settings drawer opens
            // on its first tab.
            _ = new SettingsDrawerView();
        }

        private async void ConnectToken_Click(object sender, RoutedEventArgs e)
        {
            ConnectUserDialog dialog = new();
            dialog.ShowDialog();
        }

        private void SecureKeyBtn_Click(object sender, RoutedEventArgs e)
        {
            _ = new SecureKeyExchangeDrawer();
        }

        private void ManageUserBtn_Click(object sender, RoutedEventArgs e)
        {
            _ = new UserProfileDrawer();
        }

        private void ShowSignalQuality_Click(object sender, RoutedEventArgs e)
        {
            _ = new ActivityDrawerView();
        }

        /// <summary>
        /// This follows the same pattern as the actions view. A second call returns early, and the
        /// data context is cleared after disposal so that bindings no longer reach the view model.
        /// </summary>
        public void Dispose()
        {
            if (_homeViewModel == null)
            {
                return;
            }

            _homeViewModel.Dispose();
            _homeViewModel = null;
            this.DataContext = null;
        }
    }
}
