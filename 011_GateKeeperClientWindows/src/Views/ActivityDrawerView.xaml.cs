/*
 * Opens a drawer bound to an ActivityViewModel as soon as it is constructed, with its width
 * divided by DisplayScale, so at scale 1.5 the 480 width becomes 320. The close button only closes
 * the drawer.
 */
using GateKeeper.Client.Windows.Extensions;
using GateKeeper.Client.Windows.ViewModels;
using System.Windows;

namespace GateKeeper.Client.Windows.Views
{
    /// <summary>
    /// Interaction logic for ActivityDrawerView.xaml
    /// </summary>
    public partial class ActivityDrawerView : System.Windows.Controls.UserControl
    {
        ActivityViewModel _viewModel;
        public ActivityDrawerView()
        {
            InitializeComponent();
            _viewModel = new ActivityViewModel();
            ActivityDrawerBorder.Width = 480d / Properties.Settings.Default.DisplayScale;
            ActivityDrawer.IsOpen = true;
            this.DataContext = _viewModel;
        }
        private void Close_Click(object sender, RoutedEventArgs e)
        {
            ActivityDrawer.IsOpen = false;
        }
    }
}
