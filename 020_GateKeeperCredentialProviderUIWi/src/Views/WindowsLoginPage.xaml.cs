/*
 * Gives a Windows login page its starting focus. Loading the page moves focus to the next
 * focusable element. When the username text box loads, it queues a focus call at Input priority,
 * so focus arrives after the dispatcher's pending higher-priority work.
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
/// Interaction logic for WindowsLoginPage.xaml
/// </summary>
public partial class WindowsLoginPage : CustomUserControl
{
    public WindowsLoginPage()
    {
        InitializeComponent();
        Loaded += WindowsLoginPage_Loaded;
    }

    private void WindowsLoginPage_Loaded(object sender, RoutedEventArgs e)
    {
        MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
    }
    private void Username_Loaded(object sender, RoutedEventArgs e)
    {
        // A sender that is not a TextBox is ignored.
        if (sender is TextBox usernameBox)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                usernameBox.Focus();
            }), DispatcherPriority.Input);
        }
    }
}
