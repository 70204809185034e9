/*
 * Code-behind for the one-time-code page that keeps keyboard focus on the OTP box. On load, focus
 * moves to the page's first tab stop, and OTP_Loaded queues a focus call on the inner password
 * box. When the data context becomes an OTPPageViewModel, the page gives it FocusOTP as its
 * FocusRequested callback, so the view model can move focus back to the OTP box later.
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
    public partial class OTPPage : CustomUserControl
    {

        public OTPPage()
        {
            InitializeComponent();
            Loaded += OTPPage_Loaded;
            DataContextChanged += OTPPage_DataContextChanged;
        }
        private void OTPPage_Loaded(object sender, RoutedEventArgs e)
        {
            MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
        }

        private void OTPPage_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue is OTPPageViewModel vm)
            {
                // Only an OTPPageViewModel data context receives the callback. Other values are
                // ignored.
                vm.FocusRequested = FocusOTP;
            }
        }

        private void OTP_Loaded(object sender, RoutedEventArgs e)
        {
            if (sender is HandyControl.Controls.PasswordBox pb)
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    pb.ActualPasswordBox?.Focus();
                    Keyboard.Focus(pb.ActualPasswordBox);
                }),
                    System.Windows.Threading.DispatcherPriority.Input);
            }
        }
        private void FocusOTP()
        {
            Dispatcher.BeginInvoke(new Action(async () =>
            {
                // Focus is set only after the Input-priority dispatch and a further 100 ms pause.
                // The await frees the UI thread in between, so other queued work runs first.
                await Task.Delay(100);
                OTP.ActualPasswordBox?.Focus();
                Keyboard.Focus(OTP.ActualPasswordBox);
            }),
                System.Windows.Threading.DispatcherPriority.Input);
        }
    }
}
