/*
 * Gives a password update page its starting focus. Loading the page moves focus to the next
 * focusable element. When the HandyControl password box loads, it queues a focus call at Input
 * priority, so focus lands after the dispatcher's pending higher-priority work.
 */
using GateKeeper.CredentialProviderUI.Windows.CustomControls;
using GateKeeper.CredentialProviderUI.Windows.ViewModels;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace GateKeeper.CredentialProviderUI.Windows.Views;

/// <summary>
/// Interaction logic for UpdateGateKeeperPasswordPage.xaml
/// </summary>
public partial class UpdateGateKeeperPasswordPage : CustomUserControl
{
    public UpdateGateKeeperPasswordPage()
    {
        InitializeComponent();
        Loaded += UpdateGateKeeperPasswordPage_Loaded;
    }

    private void UpdateGateKeeperPasswordPage_Loaded(object sender, RoutedEventArgs e)
    {
        MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
    }
    private void Password_Loaded(object sender, RoutedEventArgs e)
    {
        if (sender is HandyControl.Controls.PasswordBox passwordBox)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // Focus goes to the wrapper's inner ActualPasswordBox; if that is null, nothing is
                // focused.
                passwordBox.ActualPasswordBox?.Focus();
            }), DispatcherPriority.Input);
        }
    }
}
