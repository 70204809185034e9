/*
 * Lets the user change the Active Directory password of a stored credential and then store the new
 * password in that credential. On load, an ADCredentialFinder looks up the credential and reports
 * through callbacks to this control; the credential is then decrypted through the API, the
 * username and old password are filled in, and a two-minute countdown starts. A one-shot
 * System.Timers.Timer closes the host window when the countdown ends, while a DispatcherTimer
 * updates the label each second. Clicking update checks the fields, stops both timers, changes the
 * AD password and, only if that works, updates the stored credential. Close depends on
 * _parentWindow, which is set in the Loaded handler.
 */
using System;
using System.Linq;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using GateKeeper.Common;
using GateKeeper.Common.LocalServerDto;
using GateKeeper.DataService.Windows;
using Timer = System.Timers.Timer;

namespace GateKeeper.ADUpdate.Windows
{
    /// <summary>
    /// Interaction logic for ADUpdateWindow.xaml
    /// </summary>
    public partial class ADUpdateWindow : UserControl
    {
        /// <summary>
        /// Countdown length in seconds; StartTimer multiplies it by 1000, giving a 120000 ms
        /// interval for MainTimer.
        /// </summary>
        private const int TOTAL_TIME = 120;
        /// <summary>
        /// Set back to TOTAL_TIME by each StartTimer call and lowered by one on each
        /// DispatcherTimer tick.
        /// </summary>
        private int _secondsRemaining;
        /// <summary>
        /// The window that hosts this control; Close shuts it.
        /// </summary>
        private Window _parentWindow;
        /// <summary>
        /// Fires once when the countdown ends; null whenever the countdown is stopped.
        /// </summary>
        private Timer MainTimer;
        /// <summary>
        /// Ticks once a second to update TimerLabel; null whenever the countdown is stopped.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer DispatcherTimer;
        public Credential Credential { get; set; }
        private string InputId { get; set; }
        private string ExpiryDays { get; set; }
        public ADUpdateWindow(string id, string expiryDays)
        {
            InitializeComponent();
            InputId = id;
            ExpiryDays = expiryDays;

            // Inputs stay hidden and disabled until the finder calls ShowInputs and EnableInputs.
            HideInputs();
            DisableInputs();
        }

        /// <summary>
        /// The search runs in ADCredentialFinder, which reports through this window's status text and inputs.
        /// </summary>
        private Task<Credential> FindMatchedCredential() =>
            new ADCredentialFinder(InputId, ExpiryDays, SetStatusText, EnableInputs, ShowInputs).FindMatchedCredential();

        private async void ADUpdateWindow_Loaded(object sender, RoutedEventArgs e)
        {
            _parentWindow = Window.GetWindow(this);
            
            // A null result ends loading here, so no decryption is done and no countdown starts.
            Credential = await FindMatchedCredential();
            if (Credential == null) return;

            // The decrypted credential replaces the one the finder returned, and its Password
            // fills the old password box that UpdateADPassword later sends.
            var decryptResult = await APICalls.DecryptCredential(Credential.ID);
            if (decryptResult.Succeeded)
            {
                Credential = decryptResult.Data;

                Dispatcher.Invoke(() =>
                {
                    username.Text = Credential.Domain + "\\" + Credential.Username;
                    oldPassword.Password = Credential.Password;
                });
                // The countdown starts only after decryption succeeds.
                StartTimer();
            }
            else
            {
                SetStatusText("Credential not found.", true);
            }
        }

        private void StartTimer()
        {
            // AutoReset false makes Elapsed fire only once per StartTimer call.
            MainTimer = new Timer(TOTAL_TIME * 1000)
            {
                AutoReset = false
            };

            MainTimer.Enabled = true;

            MainTimer.Elapsed += MainTimer_Elapsed;
            MainTimer.Start();

            // The value is reset on each start, so a restart after a failed AD change gives the
            // full 120 seconds again.
            _secondsRemaining = TOTAL_TIME;
            DispatcherTimer = new System.Windows.Threading.DispatcherTimer();
            DispatcherTimer.Interval = TimeSpan.FromSeconds(1);
            DispatcherTimer.Tick += DispatcherTimer_Tick;

            DispatcherTimer.Start();

            Dispatcher.Invoke(() => {
                TimerLabel.Visibility = Visibility.Visible;
            });
        }

        /// <summary>
        /// Each timer is checked for null, so calling this more than once has no further effect.
        /// </summary>
        private void StopTimer()
        {
            if (MainTimer != null)
            {
                MainTimer.Stop();
                MainTimer.Dispose();
                MainTimer = null;
            }

            if (DispatcherTimer != null)
            {
                DispatcherTimer.Stop();
                DispatcherTimer = null;
            }
        }

        private void DispatcherTimer_Tick(object sender, EventArgs e)
        {
            // The label shows the time left after the decrement, so the first tick shows 01:59.
            // The backslash escapes the colon in the TimeSpan format. From 00:29 onward the text
            // turns red.
            _secondsRemaining--;

            Dispatcher.Invoke(() => {
                TimerLabel.Content = TimeSpan.FromSeconds(_secondsRemaining).ToString("mm\\:ss");

                if (_secondsRemaining < 30)
                {
                    TimerLabel.Foreground = Brushes.Red;
                }
            });
        }

        /// <summary>
        /// Runs when the deadline passes. It clears both timers before calling Close, so the
        /// StopTimer call inside Close finds them null.
        /// </summary>
        private void MainTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            MainTimer.Stop();
            MainTimer.Dispose();
            MainTimer = null;

            DispatcherTimer.Stop();
            DispatcherTimer = null;
            Close();
        }

        private void SetStatusText(string text, bool error = false)
        {
            Dispatcher.Invoke(() =>
            {
                status.Text = text;
                // Red marks an error and black marks progress or success.
                status.Foreground = error ? Brushes.Red : Brushes.Black;
            });
        }

        private async void updateBtn_Click(object sender, RoutedEventArgs e)
        {
            // The checks run in order: empty new password, empty confirmation, then mismatch. The
            // first failure shows its message and returns, and the countdown keeps running.
            if (string.IsNullOrEmpty(newPassword.Password))
            {
                SetStatusText("New Password cannot be empty", true);
                return;
            }

            if (string.IsNullOrEmpty(confirmNewPassword.Password))
            {
                SetStatusText("Confirm New Password cannot be empty", true);
                return;
            }

            if (newPassword.Password != confirmNewPassword.Password)
            {
                SetStatusText("Passwords do not match", true);
                return;
            }

            // Inputs are disabled and the countdown is stopped before the network call, so the
            // deadline cannot close the window during the update.
            DisableInputs();
            StopTimer();
            SetStatusText("Updating password in Active Directory...", false);
            var updateADResult = await UpdateADPassword();

            if (updateADResult.Succeeded)
            {
                SetStatusText("Password updated successfully in Active Directory", false);
                // The stored credential is updated only after the AD change succeeds. Either
                // result then shows its message for three seconds and closes the window.
                var updateCredentialResult = await UpdateCredential();

                if (updateCredentialResult.Succeeded)
                {
                    SetStatusText("Password updated successfully in your GateKeeper profile. You should lock and unlock your computer to use the new password.", false);
                    await Task.Delay(3000);
                    Close();
                }
                else
                {
                    SetStatusText("Failed to update password in  your GateKeeper profile. Please lock and unlock your computer to update the password in your profile.", true);
                    await Task.Delay(3000);
                    Close();
                }
            }
            else
            {
                // After an AD failure, the text in parentheses is removed from the message, the
                // inputs are enabled again and a new full countdown starts.
                SetStatusText(CleanErrorMessage(updateADResult.ErrorMessage), true);
                EnableInputs();
                StartTimer();
            }
        }

        private async Task<Result> UpdateCredential()
        {
            // The stored fields are copied unchanged except Password, which takes the new value.
            // Validate is set to false.
            var updateDto = new UpdateCredentialDto
            {
                Data = Credential.Data,
                Password = newPassword.Password,
                Domain = Credential.Domain,
                Username = Credential.Username,
                ID = Credential.ID,
                Meta = Credential.Meta,
                Type = Credential.Type,
                Validate = false
            };

            return await APICalls.UpdateCredential(updateDto);
        }

        private async Task<Result> UpdateADPassword() {
            // The old password is read from the box that holds the decrypted value, unless the
            // user changed it there.
            var changeADDto = new ChangeADCredentialDto
            {
                ID = Credential.ID,
                OldPassword = oldPassword.Password,
                NewPassword = newPassword.Password
            };

            return await APICalls.ChangeADPassword(changeADDto);
        }

        private string CleanErrorMessage(string message)
        {
            // Removes only parenthesized groups that contain no nested parentheses. For example,
            // "Failed (code 5) now" becomes "Failed  now", and "a (b (c)) d" becomes "a (b ) d".
            string pattern = @"\([^()]*\)";
            return System.Text.RegularExpressions.Regex.Replace(message, pattern, "");
        }

        private void DisableInputs()
        {
            Dispatcher.Invoke(() =>
            {
                username.IsEnabled = false;
                oldPassword.IsEnabled = false;
                newPassword.IsEnabled = false;
                confirmNewPassword.IsEnabled = false;
                updateBtn.IsEnabled = false;
            });
        }

        private void EnableInputs()
        {
            Dispatcher.Invoke(() =>
            {
                username.IsEnabled = true;
                oldPassword.IsEnabled = true;
                newPassword.IsEnabled = true;
                confirmNewPassword.IsEnabled = true;
                updateBtn.IsEnabled = true;
            });
        }

        private void ClearInputs()
        {
            Dispatcher.Invoke(() =>
            {
                username.Text = string.Empty;
                oldPassword.Password = string.Empty;
                newPassword.Password = string.Empty;
                confirmNewPassword.Password = string.Empty;
            });
        }

        private void HideInputs()
        {
            Dispatcher.Invoke(() =>
            {
                username.Visibility = Visibility.Hidden;
                oldPassword.Visibility = Visibility.Hidden;
                newPassword.Visibility = Visibility.Hidden;
                confirmNewPassword.Visibility = Visibility.Hidden;
                updateBtn.Visibility = Visibility.Hidden;
            });
        }

        private void ShowInputs()
        {
            Dispatcher.Invoke(() =>
            {
                username.Visibility = Visibility.Visible;
                oldPassword.Visibility = Visibility.Visible;
                newPassword.Visibility = Visibility.Visible;
                confirmNewPassword.Visibility = Visibility.Visible;
                updateBtn.Visibility = Visibility.Visible;
            });
        }

        /// <summary>
        /// Clears the fields and stops both timers before the host window closes.
        /// </summary>
        private void Close()
        {
            ClearInputs();
            StopTimer();
            Dispatcher.Invoke(() =>
            {
                _parentWindow.Close();
            });
        }
    }
}
