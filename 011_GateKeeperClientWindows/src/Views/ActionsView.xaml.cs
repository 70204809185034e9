/*
 * Code-behind for a button panel whose handlers each construct a drawer view and discard the
 * reference. They rely on those views to open and manage themselves. The panel creates an
 * ActionsViewModel as its data context and releases it in Dispose.
 */
using GateKeeper.Client.Windows.ViewModels;
using System.Windows;
using System.Windows.Controls;

namespace GateKeeper.Client.Windows.Views
{
    /// <summary>
    /// Interaction logic for ActionsView.xaml
    /// </summary>
    public partial class ActionsView : UserControl
    {
        /// <summary>
        /// Nullable so that Dispose can mark the view model as released.
        /// </summary>
        private ActionsViewModel? _viewModel;
        public ActionsView()
        {
            InitializeComponent();
            _viewModel = new ActionsViewModel();
            this.DataContext = _viewModel;
        }

        private void AboutBtn_Click(object sender, RoutedEventArgs e)
        {
            // The instance is dropped at once, because each shown drawer view opens itself from
            // its constructor.
            _ = new AboutDrawerView();
        }

        private void PasswordsBtn_Click(object sender, RoutedEventArgs e)
        {
            _ = new PasswordsDrawerView();
        }

        private void TokensBtn_Click(object sender, RoutedEventArgs e)
        {
            _ = new TokensDrawerView();
        }

        private void ApplicationsBtn_Click(object sender, RoutedEventArgs e)
        {
            _ = new ApplicationsDrawerView();
        }

        private void SettingsBtn_Click(object sender, RoutedEventArgs e)
        {
            _ = new SettingsDrawerView();
        }

        private void EnrollUserBtn_Click(object sender, RoutedEventArgs e)
        {
            _ = new EnrollmentDrawerView();
        }

        private void HelpBtn_Click(object sender, RoutedEventArgs e)
        {
            _ = new HelpDrawerView();
        }

        private void ToolsBtn_Click(object sender, RoutedEventArgs e)
        {
            _ = new ToolsDrawerView();
        }

        private void LogsBtn_Click(object sender, RoutedEventArgs e)
        {
            _ = new LogsDrawerView();
        }

        /// <summary>
        /// A repeated call returns at the null check, so the view model is disposed only once. The
        /// data context is cleared after disposal so that bindings stop reading the disposed view
        /// model.
        /// </summary>
        public void Dispose()
        {
            if (_viewModel == null)
            {
                return;
            }

            _viewModel.Dispose();
            _viewModel = null;
            this.DataContext = null;
        }
    }
}
