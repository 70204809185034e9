/*
 * Gives a password verification page its starting focus. Loading the page moves focus to the next
 * focusable element. When the HandyControl password box loads, it queues a focus call at Input
 * priority, so focus arrives after the dispatcher's pending higher-priority work.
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
/// Interaction logic for VerifyPasswordPage.xaml
/// </summary>
public partial class VerifyPasswordPage : CustomUserControl
{
    public VerifyPasswordPage()
    {
        InitializeComponent();
        Loaded += VerifyPasswordPage_Loaded;
    }

    private void VerifyPasswordPage_Loaded(object sender, RoutedEventArgs e)
    {
        MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
    }
    private void Password_Loaded(object sender, RoutedEventArgs e)
    {
        if (sender is HandyControl.Controls.PasswordBox passwordBox)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // Focus targets the inner ActualPasswordBox; if it is null, the call is skipped.
                passwordBox.ActualPasswordBox?.Focus();
            }), DispatcherPriority.Input);
        }
    }
}
