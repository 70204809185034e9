/*
 * Code-behind for the PIN login page that keeps keyboard focus on the PIN box. On load, focus
 * moves to the page's first tab stop, and PIN_Loaded queues a focus call on the inner password
 * box. When the data context becomes a GateKeeperLoginPageViewModel, the page gives it FocusPin as
 * its FocusRequested callback. The view model can then move focus back to the PIN box whenever it
 * asks.
 */
using GateKeeper.CredentialProviderUI.Windows.CustomControls;
using GateKeeper.CredentialProviderUI.Windows.ViewModels;
using GateKeeper.DataService.Windows;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace GateKeeper.CredentialProviderUI.Windows.Views
{
    /// <summary>
    /// Interaction logic for GateKeeperLoginPage.xaml
    /// </summary>
    public partial class GateKeeperLoginPage : CustomUserControl
    {
        public GateKeeperLoginPage()
        {
            InitializeComponent();
            Loaded += GateKeeperLoginPage_Loaded;
            DataContextChanged += GateKeeperLoginPage_DataContextChanged;
        }

        private void GateKeeperLoginPage_Loaded(object sender, RoutedEventArgs e)
        {
            MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
        }

        private void GateKeeperLoginPage_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue is GateKeeperLoginPageViewModel vm)
            {
                // Only a data context of this view model type gets the callback. Any other new
                // data context is ignored here.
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
                    // After Focus, keyboard focus is also set explicitly on the same inner box.
                    Keyboard.Focus(pb.ActualPasswordBox);
                }),
                    System.Windows.Threading.DispatcherPriority.Input);
            }
        }
        private void FocusPin()
        {
            Dispatcher.BeginInvoke(new Action(async () =>
            {
                // Focus lands only after the Input-priority dispatch plus a 100 ms pause. The
                // await yields the UI thread during the pause, so other queued work runs first.
                // Example: a request raised during an update takes effect at least 100 ms later.
                await Task.Delay(100);
                PIN.ActualPasswordBox?.Focus();
                Keyboard.Focus(PIN.ActualPasswordBox);
            }),
                System.Windows.Threading.DispatcherPriority.Input);
        }
    }
}
