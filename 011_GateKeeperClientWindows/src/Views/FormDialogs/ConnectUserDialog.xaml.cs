/*
 * Hosts a LoginView in a window owned by the application's main window, and closes once the view
 * raises UserConnected. The closed handler disposes the view, so it is released however the window
 * ends up closed.
 */
using GateKeeper.Client.Windows.Properties;
using GateKeeper.Client.Windows.Views.UserControls.UserSettingsControls;
using System.Windows;
namespace GateKeeper.Client.Windows.Views.FormDialogs
{
    /// <summary>
    /// Interaction logic for ConnectUserDialog.xaml
    /// </summary>
    public partial class ConnectUserDialog : Window
    {
        public ConnectUserDialog()
        {
            InitializeComponent();

            _loginView = new LoginView();

            _loginView.UserConnected += LoginView_UserConnected;

            Owner = Application.Current.MainWindow;

            // Both sides shrink as the DisplayScale setting grows; for example, a value of 2 gives
            // a 210 by 210 window.
            Width = 420 / Settings.Default.DisplayScale;

            Height = 420 / Settings.Default.DisplayScale;

            LoginViewGrid.Children.Add(_loginView);
        }

        private LoginView _loginView;

        private void LoginView_UserConnected(object sender, System.EventArgs e)
        {
            Close();
        }

        private void Window_Closed(object sender, System.EventArgs e)
        {
            if (_loginView != null)
            {
                _loginView.Dispose();
            }
        }
    }
}
