/*
 * Code-behind for a settings drawer that opens itself on a chosen tab. Its SettingsViewModel is
 * the data context, and it is disposed when the drawer closes.
 */
using GateKeeper.Client.Windows.Models;
using GateKeeper.Client.Windows.Properties;
using GateKeeper.Client.Windows.ViewModels;
using HandyControl.Controls;
using HandyControl.Data;
using System;
using System.Windows;
using System.Windows.Controls;

namespace GateKeeper.Client.Windows.Views
{
    /// <summary>
    /// Interaction logic for SettingsDrawerView.xaml
    /// </summary>
    public partial class SettingsDrawerView : UserControl
    {
        private SettingsViewModel? _viewModel;
        /// <summary>
        /// tabIndex is a zero-based index into the settings tab control, so the default of 0
        /// selects the first tab.
        /// </summary>
        public SettingsDrawerView(int tabIndex = 0)
        {
            InitializeComponent();
            _viewModel = new SettingsViewModel();
            this.DataContext = _viewModel;
            this.SettingsDrawerBorder.Width = 480 / Settings.Default.DisplayScale;
            this.SettingsDrawer.IsOpen = true;
            this.SettingsTabControl.SelectedIndex = tabIndex;
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            this.SettingsDrawer.IsOpen = false;
        }

        private void SettingsDrawer_Closed(object sender, RoutedEventArgs e)
        {
            // Dispose runs before the references are cleared, while the view model is still
            // reachable through DataContext.
            if (this.DataContext is IDisposable disposable)
            {
                disposable.Dispose();
            }
            _viewModel = null;
            this.DataContext = null; // clear out the reference
        }
    }
}
