/*
 * Lets the user enter a PIN, connects a user with it through APICalls and reports the outcome
 * through two events. The submit handler turns notifications off if the fetched settings show them
 * on, then connects with the PIN. On success it loads the user into GKOktaProfile. It then clears
 * the PIN fields, restores the notification setting and raises OnUserConnected with
 * GKOktaProfile.IsUserConnected. The key and mouse handlers only control whether the submit button
 * is enabled and whether the PIN shows as plain text.
 */
using GateKeeper.DataService.Windows;
using GateKeeper.OktaCommon.Windows;

using HandyControl.Controls;
using System;
using System.Windows.Controls;
using System.Windows.Input;

namespace GateKeeper.OktaAccess.Windows
{
    /// <summary>
    /// Interaction logic for ConnectTokenPage.xaml
    /// </summary>
    public partial class ConnectTokenPage : Page
    {
        /// <summary>
        /// Raised with a readable result message after each submit attempt, with a null sender.
        /// </summary>
        public event EventHandler<string> OnStatusUpdated;
        /// <summary>
        /// Raised last in every submit with GKOktaProfile.IsUserConnected; nothing here sets it to
        /// false, so a failed attempt reports whatever value the profile already held.
        /// </summary>
        public event EventHandler<bool> OnUserConnected;

        public ConnectTokenPage()
        {
            InitializeComponent();
        }

        private void PIN_KeyUp(object sender, KeyEventArgs e)
        {
            // Whitespace-only input counts as empty, so the button is disabled and stops being the
            // default button that Enter would trigger.
            if (string.IsNullOrWhiteSpace(PIN.Password))
            {
                SubmitPIN.IsDefault = false;
                SubmitPIN.IsEnabled = false;
                return;
            }

            SubmitPIN.IsEnabled = true;
            SubmitPIN.IsDefault = true;
        }

        private void ShowPIN_MouseEnter(object sender, MouseEventArgs e)
        {
            PIN.Visibility = System.Windows.Visibility.Collapsed;
            PINText.Visibility = System.Windows.Visibility.Visible;
            // The PIN is copied into the plain text box only while the pointer is over the eye;
            // MouseLeave clears the text again.
            PINText.Text = PIN.Password;
            EyeIcon.Icon = FontAwesome.WPF.FontAwesomeIcon.Eye;
        }

        private void ShowPIN_MouseLeave(object sender, MouseEventArgs e)
        {
            PIN.Visibility = System.Windows.Visibility.Visible;
            PINText.Visibility = System.Windows.Visibility.Collapsed;
            PINText.Text = string.Empty;
            EyeIcon.Icon = FontAwesome.WPF.FontAwesomeIcon.EyeSlash;
            PIN.Focus();
        }

        private async void SubmitPIN_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            Loader.Visibility = System.Windows.Visibility.Visible;

            var result = await APICalls.GetSettings();

            // The first settings result is kept so the same check near the end turns notifications
            // back on only when this handler turned them off.
            if (result.Succeeded && result.Data.NotificationsEnabled)
            {
                await APICalls.SetSetting("NotificationsEnabled", "false");
            }

            var connectUserResult = await APICalls.ConnectUser(PIN.Password);

            if (connectUserResult.Succeeded)
            {
                var getUserResult = await APICalls.GetUser();

                if (getUserResult.Succeeded)
                {
                    GKOktaProfile.ConnectedUser = getUserResult.Data;
                    GKOktaProfile.IsUserConnected = true;
                    OnStatusUpdated?.Invoke(null, "User connected successfully");
                }
                else
                {
                    OnStatusUpdated?.Invoke(null, "User connected successfully but failed to fetch user details");
                }
            }
            else
            {
                OnStatusUpdated?.Invoke(null, "Invalid PIN or token not found");
            }

            Loader.Visibility = System.Windows.Visibility.Collapsed;
            // The fields are cleared whatever the outcome, so a PIN is never left behind after an
            // attempt.
            Dispatcher.Invoke(() =>
            {
                PIN.Password = string.Empty;
                PINText.Text = string.Empty;
                SubmitPIN.IsEnabled = false;
            });

            // If GetSettings failed, neither this SetSetting call nor the earlier one runs.
            if (result.Succeeded && result.Data.NotificationsEnabled)
            {
                await APICalls.SetSetting("NotificationsEnabled", "true");
            }

            OnUserConnected?.Invoke(null, GKOktaProfile.IsUserConnected);
        }
    }
}
