using System;
using System.Windows;
using System.Windows.Threading;
using GateKeeper.CredentialProviderCommon.Windows;
using GateKeeper.CredentialProviderUI.Windows.Helpers;
using GateKeeper.CredentialProviderUI.Windows.ViewModels;

namespace GateKeeper.CredentialProviderUI.Windows
{
    /// <summary>
    /// The logon screen's window, which the logon provider shows over LogonUI while its tile is selected: the pages
    /// of RootViewModel, which hands the chosen credential to the provider through the bridge.
    /// </summary>
    public partial class GKCPWindow : Window
    {
        private readonly DispatcherTimer _toastTimer = new DispatcherTimer();

        public GKCPWindow(CredentialProviderBridge bridge)
        {
            InitializeComponent();
            var root = new RootViewModel(this, bridge);
            root.ToastRequested = ShowToast;
            DataContext = root;
            _toastTimer.Tick += (sender, e) =>
            {
                _toastTimer.Stop();
                Toast.Text = string.Empty;
            };
        }

        /// <summary>
        /// Shows the window above the logon screen, if the tile is still selected when this runs.
        /// </summary>
        public void ShowOnSetSelected(Func<bool> isSelected)
        {
            if (!isSelected())
                return;
            Topmost = true;
            Show();
            Activate();
        }

        public void HideOnSetDeselected() => Hide();

        private void ShowToast(ToastMessage toast)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                Toast.Text = toast.Message;
                _toastTimer.Stop();
                _toastTimer.Interval = TimeSpan.FromSeconds(toast.Timeout);
                _toastTimer.Start();
            }));
        }
    }
}
