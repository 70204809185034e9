/*
 * Builds and binds an ApplicationsViewModel and opens the drawer on construction, its border 480 /
 * DisplayScale wide (480 at scale 1.0). Close_Click closes the drawer, and
 * ApplicationsDrawer_Closed disposes the view model and clears the binding.
 */
using GateKeeper.Client.Windows.ViewModels;
using System;
using System.Windows;
using System.Windows.Controls;

namespace GateKeeper.Client.Windows.Views
{    /// <summary>
     /// Logique d'interaction pour ApplicationsDrawerView.xaml
     /// </summary>
    public partial class ApplicationsDrawerView
    {
        private ApplicationsViewModel _viewModel;
        
        public ApplicationsDrawerView()
        {
            InitializeComponent();
            _viewModel = new ApplicationsViewModel();
            DataContext = _viewModel;
            ApplicationsDrawerBorder.Width = 480 /Properties.Settings.Default.DisplayScale;
            ApplicationsDrawer.IsOpen = true;
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            ApplicationsDrawer.IsOpen = false;
        }

        private void ApplicationsDrawer_Closed(object sender, RoutedEventArgs e)
        {
            (DataContext as IDisposable)?.Dispose();
            _viewModel = null;
            DataContext = null;
        }
    }
}
