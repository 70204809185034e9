/*
 * Code-behind that puts keyboard focus into the recovery-code entry when the page appears. On
 * load, focus moves to the page's first tab stop. Password_Loaded then queues a focus call on the
 * inner WPF password box through the dispatcher.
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
    /// Interaction logic for RecoveryCodePage.xaml
    /// </summary>
    public partial class RecoveryCodePage : CustomUserControl
    {
        public RecoveryCodePage()
        {
            InitializeComponent();
            Loaded += RecoveryCodePage_Loaded;

        }
        private void RecoveryCodePage_Loaded(object sender, RoutedEventArgs e)
        {
            MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
        }
        private void Password_Loaded(object sender, RoutedEventArgs e)
        {
            if (sender is HandyControl.Controls.PasswordBox passwordBox)
            {
                // Input priority defers focusing until the current loading pass ends. The call is
                // skipped if the inner box is null.
                Dispatcher.BeginInvoke(new Action(() => passwordBox.ActualPasswordBox?.Focus()), System.Windows.Threading.DispatcherPriority.Input);
            }
        }
    }
}
