/*
 * Sets the starting keyboard focus for a registration page. When the page loads, focus moves to
 * the next focusable element. When the email text box loads, it queues its own focus call at Input
 * priority, so that call runs after the dispatcher's pending higher-priority work.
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
/// Interaction logic for RegisterTokenPage.xaml
/// </summary>
public partial class RegisterTokenPage : CustomUserControl
{
    public RegisterTokenPage()
    {
        InitializeComponent();
        Loaded += RegisterTokenPage_Loaded;
    }

    private void RegisterTokenPage_Loaded(object sender, RoutedEventArgs e)
    {
        MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
    }
    private void Email_Loaded(object sender, RoutedEventArgs e)
    {
        // Only a TextBox sender gets focus; any other sender is ignored.
        if (sender is TextBox emailBox)
        {
            // Postpone until UI is ready
            Dispatcher.BeginInvoke(new Action(() =>
            {
                emailBox.Focus();
            }), DispatcherPriority.Input);
        }
    }
}
