/*
 * Keeps keyboard focus on the PIN box of a smartcard PIN page. When the page loads, focus moves to
 * the next focusable element. When the PIN box loads, it queues its own focus call. When a
 * SmartcardPinPageViewModel becomes the data context, it receives FocusPin as its FocusRequested
 * callback, so the view model can ask for focus again later.
 */
using GateKeeper.CredentialProviderUI.Windows.CustomControls;
using GateKeeper.CredentialProviderUI.Windows.ViewModels;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace GateKeeper.CredentialProviderUI.Windows.Views;

/// <summary>
/// Interaction logic for SmartcardPinPage.xaml
/// </summary>
public partial class SmartcardPinPage : CustomUserControl
{
    public SmartcardPinPage()
    {
        InitializeComponent();
        Loaded += SmartcardPinPage_Loaded;
        DataContextChanged += SmartcardPinPage_DataContextChanged;
    }

    private void SmartcardPinPage_Loaded(object sender, RoutedEventArgs e)
    {
        MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
    }
    private void SmartcardPinPage_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // A data context of any other type gets no callback.
        if (e.NewValue is SmartcardPinPageViewModel vm)
        {
            vm.FocusRequested = FocusPin;
        }
    }
    private void PIN_Loaded(object sender, RoutedEventArgs e)
    {
        if (sender is HandyControl.Controls.PasswordBox pb)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                pb.ActualPasswordBox?.Focus();
                // Focus() is called and then Keyboard.Focus, both on the inner ActualPasswordBox,
                // so the HandyControl wrapper itself does not take focus.
                Keyboard.Focus(pb.ActualPasswordBox); 
            }), DispatcherPriority.Input);
        }
    }

    /// <summary>
    /// Focus is queued at Input priority, then waits a further 100 ms before moving to the inner
    /// box, so a focus request that arrives while the page is busy still lands afterwards.
    /// </summary>
    private void FocusPin()
    {
        Dispatcher.BeginInvoke(new Action(async () =>
        {
            await Task.Delay(100);
            PIN.ActualPasswordBox?.Focus();
            Keyboard.Focus(PIN.ActualPasswordBox);
        }), DispatcherPriority.Input);
    }
}
