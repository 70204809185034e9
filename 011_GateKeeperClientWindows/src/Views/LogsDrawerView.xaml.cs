/*
 * Opens a logs drawer bound to a LogsViewModel as soon as it is constructed, with width 480
 * divided by DisplayScale. Close_Click only sets IsOpen to false. LogsDrawer_Closed disposes the
 * DataContext if it is IDisposable and drops both references, so a closed drawer holds no view
 * model.
 */
using GateKeeper.Client.Windows.Extensions;
using GateKeeper.Client.Windows.ViewModels;
using System;
using System.Windows;

namespace GateKeeper.Client.Windows.Views
{
    /// <summary>
    /// Interaction logic for LogsDrawerView.xaml
    /// </summary>
    public partial class LogsDrawerView : System.Windows.Controls.UserControl
    {
        private LogsViewModel _viewModel;
        public LogsDrawerView()
        {
            InitializeComponent();
            _viewModel = new LogsViewModel();
            LogsDrawerBorder.Width = 480d / Properties.Settings.Default.DisplayScale;
            LogsDrawer.IsOpen = true;
            this.DataContext = _viewModel;
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            LogsDrawer.IsOpen = false;
        }

        private void LogsDrawer_Closed(object sender, RoutedEventArgs e)
        {
            (this.DataContext as IDisposable)?.Dispose();
            _viewModel = null;
            this.DataContext = null;
        }
    }
}
