/*
 * Code-behind for a tokens drawer bound to a DevicesViewModel. It sizes and opens itself when
 * constructed. When opened, it warns if the server is down or device registration is off, and when
 * closed it disposes the view model. The add button opens a separate add-token drawer.
 */
using GateKeeper.Client.Windows.Models;
using GateKeeper.Client.Windows.ViewModels;
using GateKeeper.Client.Windows.Views.Drawers;
using HandyControl.Controls;
using System;
using System.Windows;
using System.Windows.Controls;
using Settings = GateKeeper.Client.Windows.Properties.Settings;

namespace GateKeeper.Client.Windows.Views
{
    /// <summary>
    /// Interaction logic for TokensDrawerView.xaml
    /// </summary>
    public partial class TokensDrawerView : UserControl
    {
        private DevicesViewModel? _viewModel;
        private string GrowlToken = "TokensDrawerView";

        public TokensDrawerView()
        {
            InitializeComponent();
            _viewModel = new DevicesViewModel();

            this.DataContext = _viewModel;
            this.TokensDrawerBorder.Width = 700 / Settings.Default.DisplayScale;
            this.TokensDrawer.IsOpen = true;
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            this.TokensDrawer.IsOpen = false;
        }

        private void AddTokenButton_Click(object sender, RoutedEventArgs e)
        {
            // The new drawer is not kept, so it opens on its own and this drawer stays open
            // beneath it.
            new AddTokenDrawer();
        }

        private void TokensDrawer_Closed(object sender, RoutedEventArgs e)
        {
            // This is the same cleanup as the passwords drawer: dispose through the data context,
            // then drop both references.
            if (this.DataContext is IDisposable disposable)
            {
                disposable.Dispose();
            }

            _viewModel = null;
            this.DataContext = null; // clear out the reference
        }

        private void TokensDrawer_Opened(object sender, RoutedEventArgs e)
        {
            // The checks run in order. No server connection gives one warning and returns.
            // Otherwise, a disabled device-registration setting gives the second warning. Both
            // warnings carry this view's growl token, which picks the Growl container that shows
            // them.
            if (!_viewModel.ServerStatus)
            {
                Growl.Warning(new GrowlInfoModel("Cannot add, edit or delete tokens because the Hub is NOT connected", GrowlToken));
                return;
            }

            if (!_viewModel.Settings.DeviceRegistrationEnabled)
            {
                Growl.Warning(new GrowlInfoModel("Adding tokens has been disabled by your Hub Administrator", GrowlToken));
            }
        }
    }
}
