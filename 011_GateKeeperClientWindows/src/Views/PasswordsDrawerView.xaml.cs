/*
 * Code-behind for a passwords drawer, 700 units wide before display scaling, that opens itself
 * when constructed and uses a PasswordsViewModel as its data context. When the drawer opens, it
 * checks the server status and the settings and shows warnings. When it closes, it disposes the
 * view model and clears the data context, so after closing the view holds no view model.
 */
using GateKeeper.Client.Windows.Models;
using GateKeeper.Client.Windows.Properties;
using GateKeeper.Client.Windows.ViewModels;
using GateKeeper.Client.Windows.Views.Drawers;
using HandyControl.Controls;
using System;
using System.Windows;
using System.Windows.Controls;

namespace GateKeeper.Client.Windows.Views
{
    /// <summary>
    /// Interaction logic for PasswordsDrawerView.xaml
    /// </summary>
    public partial class PasswordsDrawerView : UserControl
    {
        private PasswordsViewModel? _viewModel;
        private string GrowlToken = "PasswordsDrawerView";

        public PasswordsDrawerView()
        {
            InitializeComponent();
            _viewModel = new PasswordsViewModel();

            this.DataContext = _viewModel;
            this.PasswordsDrawerBorder.Width = 700 / Settings.Default.DisplayScale;
            this.PasswordsDrawer.IsOpen = true;
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            this.PasswordsDrawer.IsOpen = false;
        }

        private void AddPasswordButton_Click(object sender, RoutedEventArgs e)
        {
            new AddOrUpdatePasswordDrawer();
        }

        private void PasswordsDrawer_Closed(object sender, RoutedEventArgs e)
        {
            // The data context is the same object as _viewModel, so disposing it here releases the
            // view model before both references are cleared.
            if (this.DataContext is IDisposable disposable)
            {
                disposable.Dispose();
            }

            _viewModel = null;
            this.DataContext = null; // clear out the reference
        }

        private void PasswordsDrawer_Opened(object sender, RoutedEventArgs e)
        {
            // When the server is not connected, the method shows one warning and returns, so the
            // registration warning below is not shown as well.
            if (!_viewModel.ServerStatus)
            {
                if (_viewModel.Settings.IsOnlineMode)
                {
                    // In online mode no passwords can be reached at all, so this warning stays
                    // open and shows no timestamp. The other branch uses the default options of
                    // the two-argument constructor.
                    Growl.Warning(new GrowlInfoModel()
                    {
                        Message = "Cannot access any passwords because the Hub is NOT connected",
                        StaysOpen = true,
                        Token = GrowlToken,
                        ShowDateTime = false
                    });
                }
                else
                {
                    Growl.Warning(new GrowlInfoModel("Cannot add, edit or delete passwords because the Hub is NOT connected", GrowlToken));
                }
                return;
            }

            // This is reached only with a connected server, and it warns when the settings have
            // credential registration turned off.
            if (!_viewModel.Settings.CredentialRegistrationEnabled)
            {
                Growl.Warning(new GrowlInfoModel("Adding passwords has been disabled by your Hub Administrator", GrowlToken));
            }
        }
    }
}
