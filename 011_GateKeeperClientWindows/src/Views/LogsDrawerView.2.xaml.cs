/*
 * Binds a LogsViewModel and opens the drawer on construction, 480 / DisplayScale wide, so 240 at
 * scale 2.0. Once it closes, LogsDrawer_Closed disposes the view model and drops the binding.
 */
using GateKeeper.Client.Windows.Extensions;
using GateKeeper.Client.Windows.ViewModels;
using GateKeeper.Common;
using System;
using System.Windows;
using System.Windows.Controls;

namespace GateKeeper.Client.Windows.Views
{
    public partial class LogsDrawerView
    {
        private LogsViewModel _viewModel;
        
        public LogsDrawerView()
        {
            InitializeComponent();
            _viewModel = new LogsViewModel();
            LogsDrawerBorder.Width = 480/ Properties.Settings.Default.DisplayScale;
            LogsDrawer.IsOpen = true;
            DataContext = _viewModel;
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            LogsDrawer.IsOpen = false;
        }

        private void LogsDrawer_Closed(object sender, RoutedEventArgs e)
        {
            (DataContext as IDisposable)?.Dispose();
            _viewModel = null;
            DataContext = null;
        }
    }
}
