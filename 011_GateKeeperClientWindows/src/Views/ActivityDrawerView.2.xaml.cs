/*
 * Builds an ActivityViewModel, binds it as DataContext and opens the drawer at once on
 * construction. The border is 480 divided by the DisplayScale that MainWindow stores, so 320 at
 * scale 1.5; Close_Click only closes the drawer.
 */
using GateKeeper.Client.Windows.Extensions;
using GateKeeper.Client.Windows.ViewModels;
using GateKeeper.Common;
using HandyControl.Tools.Command;
using System.Windows;
using System.Windows.Controls;

namespace GateKeeper.Client.Windows.Views
{
    /// <summary>
    /// Logique d'interaction pour ActivityDrawerView.xaml
    /// </summary>
    public partial class ActivityDrawerView
    {
        private ActivityViewModel _viewModel;
        
        public ActivityDrawerView()
        {
            InitializeComponent();
            _viewModel = new ActivityViewModel();
            ActivityDrawerBorder.Width = 480 / Properties.Settings.Default.DisplayScale;
            ActivityDrawer.IsOpen = true;
            DataContext = _viewModel;
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            ActivityDrawer.IsOpen = false;
        }
    }
}
