/*
 * A WPF login control offering three sign-in methods: PIN, email plus one-time code, and smart
 * card. Each submit handler shows its loader, awaits the matching APICalls request, shows a growl
 * message, raises UserConnected on success and always finishes by clearing inputs through
 * ConnectUserFinishedHandler. Showing the smart-card grid starts a background polling loop that
 * writes the nearest NFC device ID into CardID. The shared ct source ties the parts together:
 * ShowSmartCardGrid creates it, and the other grid switches and Dispose cancel it.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using GateKeeper.Client.Windows.ViewModels;
using GateKeeper.Common;
using GateKeeper.DataService.Windows;
using Newtonsoft.Json;
using GateKeeper.Client.Windows.Models;
using GateKeeper.Client.Windows.Views.FormDialogs;
using System.Windows.Controls.Primitives;
using Serilog;
using GateKeeper.Native.Windows;

namespace GateKeeper.Client.Windows.Views
{
    /// <summary>
    /// Interaction logic for LoginView.xaml
    /// </summary>
    public partial class LoginView : UserControl
    {
        /// <summary>
        /// Growl token used for success messages and PIN-flow warnings; OTP and smart-card failures
        /// post to "LoginView" instead.
        /// </summary>
        private string GrowlToken = "HomeView";
        /// <summary>
        /// Latest device accepted by ScanForCard; replaced with an empty DTO whenever no recent
        /// scan is found.
        /// </summary>
        private NFCDeviceInfoDto _nfcDevice = new NFCDeviceInfoDto();
        /// <summary>
        /// Stops the ScanForCard loop; stays null until the smart-card grid is first shown, which
        /// is why every Cancel call checks it first.
        /// </summary>
        private CancellationTokenSource ct;
        public LoginView()
        {
            InitializeComponent();

            _loginViewModel = new LoginViewModel();
            this.DataContext = _loginViewModel;
        }

        private LoginViewModel _loginViewModel;

        /// <summary>
        /// Raised with empty EventArgs after any of the three sign-in methods succeeds.
        /// </summary>
        public event EventHandler UserConnected;
        /// <summary>
        /// Makes two calls: FindCredentials checks the PIN first, and ConnectUser runs only if at
        /// least one credential comes back. If FindCredentials itself fails, no message is shown
        /// and the form is just cleared.
        /// </summary>
        private async void SubmitPIN_Click(object sender, RoutedEventArgs e)
        {
            Loader.Visibility = Visibility.Visible;

            var findCreds = await APICalls.FindCredentials(PIN.Password);

            if (findCreds.Succeeded)
            {
                // ShowDialog blocks until the error dialog closes, so inputs are cleared only
                // afterwards.
                if (findCreds.Data.Credentials.Count < 1)
                {
                    var fd = new ConnectUserErrorDialog(findCreds.Data.ResponseCode);
                    fd.ShowDialog();
                }
                else
                {
                    var result = await APICalls.ConnectUser(PIN.Password);

                    if (result.Succeeded)
                    {
                        HandyControl.Controls.Growl.Success(new GrowlInfoModel("User connected", GrowlToken));

                        if (UserConnected != null)
                        {
                            UserConnected.Invoke(this, new EventArgs());
                        }
                    }
                    else
                    {
                        HandyControl.Controls.Growl.Warning(new GrowlInfoModel(result.ErrorMessage, GrowlToken));
                    }
                }
            }

            // Runs on every path, so the loader shown at the start is always hidden again.
            ConnectUserFinishedHandler();
        }

        /// <summary>
        /// Dispatcher.Invoke runs ClearInputs on the UI thread synchronously, so this can be called
        /// from any thread.
        /// </summary>
        private void ConnectUserFinishedHandler()
        {
            this.Dispatcher.Invoke(new Action(() =>
            {
                ClearInputs();
            }));
        }

        /// <summary>
        /// Enables the button and makes it the default, so Enter submits, only when the PIN has a
        /// non-whitespace character; "   " keeps it disabled.
        /// </summary>
        private void PIN_KeyUp(object sender, KeyEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(PIN.Password))
            {
                SubmitPIN.IsDefault = false;
                SubmitPIN.IsEnabled = false;
            }
            else
            {
                SubmitPIN.IsEnabled = true;
                SubmitPIN.IsDefault = true;
            }
        }

        /// <summary>
        /// Hover reveal: swaps the PasswordBox for a TextBox holding a copy of the PIN. MouseLeave
        /// reverses this, blanks the copy and returns focus to the PasswordBox.
        /// </summary>
        private void ShowPIN_MouseEnter(object sender, MouseEventArgs e)
        {
            PIN.Visibility = Visibility.Hidden;
            PINText.Visibility = Visibility.Visible;

            PINText.Text = PIN.Password;

            EyeIcon.Icon = FontAwesome.WPF.FontAwesomeIcon.Eye;
        }

        private void ShowPIN_MouseLeave(object sender, MouseEventArgs e)
        {
            PIN.Visibility = Visibility.Visible;
            PINText.Visibility = Visibility.Hidden;

            PINText.Text = string.Empty;

            EyeIcon.Icon = FontAwesome.WPF.FontAwesomeIcon.EyeSlash;

            PIN.Focus();
        }

        /// <summary>
        /// Inputs are cleared before switching so values typed for one method do not carry over to
        /// another.
        /// </summary>
        private void SwitchToOTPBtn_Click(object sender, RoutedEventArgs e)
        {
            ClearInputs();
            ShowOTPGrid();
        }

        private void SwitchToSmartCardBtn_Click(object sender, RoutedEventArgs e)
        {
            ClearInputs();
            ShowSmartCardGrid();
        }

        private void SwitchToBluetoothBtn_Click(object sender, RoutedEventArgs e)
        {
            ClearInputs();
            ShowBluetoothGrid();
        }

        /// <summary>
        /// Resolves the email to a user ID, then connects with that ID and the code. A failed
        /// lookup shows no message; the form is only cleared.
        /// </summary>
        private async void SubmitOTPCode_Click(object sender, RoutedEventArgs e)
        {
            OTPLoader.Visibility = Visibility.Visible;

            var findUser = await APICalls.FindUserByEmail(Email.Text);

            if (findUser.Succeeded)
            {
                var result = await APICalls.ConnectUserWithOTP(findUser.Data.ID, OTPCode.Text);

                if (result.Succeeded)
                {
                    HandyControl.Controls.Growl.Success(new GrowlInfoModel("User connected", GrowlToken));

                    if (UserConnected != null)
                    {
                        UserConnected.Invoke(this, new EventArgs());
                    }
                }
                else
                {
                    HandyControl.Controls.Growl.Warning(new GrowlInfoModel(result.ErrorMessage, "LoginView"));
                }
            }

            ConnectUserFinishedHandler();
        }

        /// <summary>
        /// Same enable/default rule as PIN_KeyUp, applied to the smart-card PIN.
        /// </summary>
        private void SmartCardPIN_KeyUp(object sender, KeyEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(SmartCardPIN.Password))
            {
                SmartCardSubmitPIN.IsDefault = false;
                SmartCardSubmitPIN.IsEnabled = false;
            }
            else
            {
                SmartCardSubmitPIN.IsEnabled = true;
                SmartCardSubmitPIN.IsDefault = true;
            }
        }

        private void ShowSmartCardPIN_MouseEnter(object sender, MouseEventArgs e)
        {
            SmartCardPIN.Visibility = Visibility.Hidden;
            SmartCardPINText.Visibility = Visibility.Visible;

            SmartCardPINText.Text = SmartCardPIN.Password;

            SmartCardEyeIcon.Icon = FontAwesome.WPF.FontAwesomeIcon.Eye;
        }

        private void ShowSmartCardPIN_MouseLeave(object sender, MouseEventArgs e)
        {
            SmartCardPIN.Visibility = Visibility.Visible;
            SmartCardPINText.Visibility = Visibility.Hidden;

            SmartCardPINText.Text = string.Empty;

            SmartCardEyeIcon.Icon = FontAwesome.WPF.FontAwesomeIcon.EyeSlash;

            SmartCardPIN.Focus();
        }

        /// <summary>
        /// Sends only the typed smart-card PIN; the CardID shown by the polling loop is not passed
        /// here.
        /// </summary>
        private async void SubmitSmartCardPIN_Click(object sender, RoutedEventArgs e)
        {
            SmartCardLoader.Visibility = Visibility.Visible;

            var result = await APICalls.ConnectUserWithSmartCard(SmartCardPIN.Password);

            if (result.Succeeded)
            {
                HandyControl.Controls.Growl.Success(new GrowlInfoModel("User connected", GrowlToken));

                if (UserConnected != null)
                {
                    UserConnected.Invoke(this, new EventArgs());
                }
            }
            else
            {
                HandyControl.Controls.Growl.Warning(new GrowlInfoModel(result.ErrorMessage, "LoginView"));
            }

            ConnectUserFinishedHandler();
        }

        /// <summary>
        /// Both the email and the code must be non-blank before the OTP button is enabled.
        /// </summary>
        private void OTPCode_KeyUp(object sender, KeyEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(Email.Text) || string.IsNullOrWhiteSpace(OTPCode.Text))
            {
                SubmitOTPCode.IsDefault = false;
                SubmitOTPCode.IsEnabled = false;
            }
            else
            {
                SubmitOTPCode.IsEnabled = true;
                SubmitOTPCode.IsDefault = true;
            }
        }

        /// <summary>
        /// Each Show*Grid method shows its grid, hides the other two and hides its own switch
        /// button. Leaving the smart-card view cancels card polling.
        /// </summary>
        private void ShowBluetoothGrid()
        {
            BluetoothGrid.Visibility = Visibility.Visible;
            OTPGrid.Visibility = Visibility.Hidden;
            SmartCardGrid.Visibility = Visibility.Hidden;

            SwitchToBluetoothBtn.Visibility = Visibility.Hidden;
            SwitchToOTPBtn.Visibility = Visibility.Visible;
            SwitchToSmartCardBtn.Visibility = Visibility.Visible;

            if (ct != null)
                ct.Cancel();
        }

        private void ShowOTPGrid()
        {
            BluetoothGrid.Visibility = Visibility.Hidden;
            OTPGrid.Visibility = Visibility.Visible;
            SmartCardGrid.Visibility = Visibility.Hidden;

            SwitchToBluetoothBtn.Visibility = Visibility.Visible;
            SwitchToOTPBtn.Visibility = Visibility.Hidden;
            SwitchToSmartCardBtn.Visibility = Visibility.Visible;

            if (ct != null)
                ct.Cancel();
        }

        private void ShowSmartCardGrid()
        {
            BluetoothGrid.Visibility = Visibility.Hidden;
            OTPGrid.Visibility = Visibility.Hidden;
            SmartCardGrid.Visibility = Visibility.Visible;

            SwitchToBluetoothBtn.Visibility = Visibility.Visible;
            SwitchToOTPBtn.Visibility = Visibility.Visible;
            SwitchToSmartCardBtn.Visibility = Visibility.Hidden;

            // A cancelled source cannot be reused, so each visit creates a new one. If the token
            // is already cancelled when Task.Run schedules the delegate, the loop never starts.
            ct = new CancellationTokenSource();
            Task.Run(async () => { await ScanForCard(); }, ct.Token);
        }

        /// <summary>
        /// Resets all three forms, hides every loader and disables every submit button; the KeyUp
        /// handlers re-enable the buttons. IsDefault is left unchanged.
        /// </summary>
        private void ClearInputs()
        {
            PIN.Password = string.Empty;
            PINText.Text = string.Empty;
            OTPCode.Text = string.Empty;
            Email.Text = string.Empty;
            CardID.Text = string.Empty;

            SmartCardPIN.Password = string.Empty;
            SmartCardPINText.Text = string.Empty;

            Loader.Visibility = Visibility.Hidden;
            OTPLoader.Visibility = Visibility.Hidden;
            SmartCardLoader.Visibility = Visibility.Hidden;

            SubmitOTPCode.IsEnabled = false;
            SubmitPIN.IsEnabled = false;
            SmartCardSubmitPIN.IsEnabled = false;
        }

        /// <summary>
        /// Runs on a thread-pool thread and polls NearbyNFCDevice about once a second until
        /// cancelled. A device is kept only if it has an ID and LastScanned is under 10 seconds
        /// old: a scan 4 seconds old is shown, one 12 seconds old clears CardID. A failed call
        /// leaves CardID unchanged.
        /// </summary>
        private async Task ScanForCard()
        {
            _nfcDevice = new NFCDeviceInfoDto();
            // The token is captured once, so later cancellation through this source ends the loop.
            var token = ct.Token;

            while (!token.IsCancellationRequested)
            {
                var findDevice = await APICalls.NearbyNFCDevice();

                if (findDevice.Succeeded)
                {
                    var device = findDevice.Data;
                    if (!string.IsNullOrEmpty(device.DeviceID))
                    {
                        //Hardcoded to 10 secs for demonstration purposes only
                        if ((DateTime.Now - device.LastScanned).TotalSeconds < 10)
                        {
                            _nfcDevice = device;
                        }
                        else
                            _nfcDevice = new NFCDeviceInfoDto();
                    }
                    else
                        _nfcDevice = new NFCDeviceInfoDto();

                    // The loop runs off the UI thread, so the TextBox must be updated through the
                    // Dispatcher.
                    this.Dispatcher.Invoke(() => { return CardID.Text = _nfcDevice.DeviceID; });
                }
                // Cancellation is checked only between iterations, so the loop can keep running
                // for up to this delay plus one API call after Cancel.
                Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// Cancels card polling and disposes the view model once; nulling it makes any later call
        /// skip that step.
        /// </summary>
        public void Dispose()
        {
            if (ct != null)
                ct.Cancel();

            if (_loginViewModel != null)
            {
                _loginViewModel.Dispose();
                _loginViewModel = null;
                this.DataContext = null;
            }
        }
    }
}
