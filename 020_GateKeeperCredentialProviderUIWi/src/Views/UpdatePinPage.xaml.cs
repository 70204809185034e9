/*
 * Gives a PIN update page its starting focus. Loading the page moves focus to the next focusable
 * element. When the HandyControl PIN box loads, it queues a focus call at Input priority, so focus
 * arrives after the dispatcher's pending higher-priority work.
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
/// Interaction logic for UpdatePinPage.xaml
/// </summary>
public partial class UpdatePinPage : CustomUserControl
{
    public UpdatePinPage()
    {
        InitializeComponent();
        Loaded += UpdatePinPage_Loaded;
    }

    private void UpdatePinPage_Loaded(object sender, RoutedEventArgs e)
    {
        MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
    }
    private void PIN_Loaded(object sender, RoutedEventArgs e)
    {
        if (sender is HandyControl.Controls.PasswordBox passwordBox)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // The inner ActualPasswordBox takes focus; a null inner box leaves focus
                // unchanged.
                passwordBox.ActualPasswordBox?.Focus();
            }), DispatcherPriority.Input);
        }
    }
}
