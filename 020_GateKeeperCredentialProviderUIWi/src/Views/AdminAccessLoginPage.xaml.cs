/*
 * Code-behind that puts keyboard focus into this page's password entry as soon as the page
 * appears. On load, focus first moves to the page's first tab stop. Password_Loaded then queues a
 * focus call on the inner WPF box through the dispatcher.
 */
using GateKeeper.DataService.Windows;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using GateKeeper.CredentialProviderUI.Windows.CustomControls;

namespace GateKeeper.CredentialProviderUI.Windows.Views
{
    /// <summary>
    /// Interaction logic for AdminAccessLoginPage.xaml
    /// </summary>
    public partial class AdminAccessLoginPage : CustomUserControl
    {
        public AdminAccessLoginPage()
        {
            InitializeComponent();
            Loaded += AdminAccessLoginPage_Loaded;

        }
        private void AdminAccessLoginPage_Loaded(object sender, RoutedEventArgs e)
        {
            MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
        }

        private void Password_Loaded(object sender, RoutedEventArgs e)
        {
            if (sender is HandyControl.Controls.PasswordBox passwordBox)
            {
                // Queued at Input priority so it runs after the current loading pass. The
                // null-conditional skips focusing while the inner box is absent.
                Dispatcher.BeginInvoke(new Action(() => passwordBox.ActualPasswordBox?.Focus()), System.Windows.Threading.DispatcherPriority.Input);
            }
        }
    }
}
