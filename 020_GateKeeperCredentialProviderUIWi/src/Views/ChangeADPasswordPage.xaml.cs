/*
 * Code-behind that puts keyboard focus into the new-password entry when the page appears. On load,
 * focus first moves to the page's first tab stop. NewPassword_Loaded then queues a focus call on
 * the inner WPF box through the dispatcher.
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
    /// Interaction logic for ChangeADPasswordPage.xaml
    /// </summary>
    public partial class ChangeADPasswordPage : CustomUserControl
    {
        public ChangeADPasswordPage()
        {
            InitializeComponent();
            Loaded += ChangeADPasswordPage_Loaded;

        }
        private void ChangeADPasswordPage_Loaded(object sender, RoutedEventArgs e)
        {
            MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
        }
        private void NewPassword_Loaded(object sender, RoutedEventArgs e)
        {
            if (sender is HandyControl.Controls.PasswordBox passwordBox)
            {
                // Input priority defers the call until the current loading work is done. Focusing
                // is skipped if the inner box is null.
                Dispatcher.BeginInvoke(new Action(() => passwordBox.ActualPasswordBox?.Focus()), System.Windows.Threading.DispatcherPriority.Input);
            }
        }
    }
}
