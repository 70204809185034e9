/*
 * Drives a staged flow through five grids: start, form, loading, success and failure. The start
 * button asks the service to pause the button lock and, on success, records that in
 * IsButtonLockPaused and moves to the form. The secure-key button then shows the loading grid,
 * waits one second, and requests the key exchange only if the lock was paused, ending on the
 * success or failure grid. IsButtonLockPaused is the state shared between the two handlers, so the
 * start step has to succeed before an exchange is attempted.
 */
using GateKeeper.Client.Windows.Models;
using GateKeeper.Client.Windows.Properties;
using GateKeeper.DataService.Windows;
using HandyControl.Controls;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace GateKeeper.Client.Windows.Views.Drawers
{
    /// <summary>
    /// Interaction logic for SecureKeyExchangeDrawer.xaml
    /// </summary>
    public partial class SecureKeyExchangeDrawer : UserControl
    {
        private string GrowlToken = nameof(SecureKeyExchangeDrawer);
        /// <summary>
        /// Public field; within this class it is set only by StartBtn_Click after the pause call
        /// succeeds.
        /// </summary>
        public Boolean IsButtonLockPaused = false;

        public SecureKeyExchangeDrawer()
        {
            InitializeComponent();

            SecureKeyExchangeBorder.Width = (Double)400 / Settings.Default.DisplayScale;

            // Initial state: only the start grid is visible.
            StartGrid.Visibility = Visibility.Visible;
            LoadingGrid.Visibility = Visibility.Collapsed;
            FormGrid.Visibility = Visibility.Collapsed;
            SuccessGrid.Visibility = Visibility.Collapsed;
            FailureGrid.Visibility = Visibility.Collapsed;

            SecureKeyExchangeDrawerView.IsOpen = true;
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            SecureKeyExchangeDrawerView.IsOpen = false;
        }

        private async void SecureKeyBtn_Click(object sender, RoutedEventArgs e)
        {
            StartGrid.Visibility = Visibility.Collapsed;
            FormGrid.Visibility = Visibility.Collapsed;
            LoadingGrid.Visibility = Visibility.Visible;
            SuccessGrid.Visibility = Visibility.Collapsed;
            FailureGrid.Visibility = Visibility.Collapsed;

            // The loading grid stays up for at least one second before the request is made.
            await Task.Delay(1000);

            // If the lock was not paused, no request is sent and the grids stay as set above.
            if (IsButtonLockPaused)
            {
                var response = await APICalls.StartSecureKeyExchange();
                if (response.Succeeded)
                {
                    Growl.Success(new GrowlInfoModel($"Successfully exchanged cryptographic key", GrowlToken));
                    // Success and failure each swap the loading grid for their own result grid;
                    // the remaining grids were already collapsed at the top of the handler.
                    SuccessGrid.Visibility = Visibility.Visible;
                    LoadingGrid.Visibility = Visibility.Collapsed;
                }
                else
                {
                    Growl.Warning(new GrowlInfoModel(response.ErrorMessage, GrowlToken));
                    FailureGrid.Visibility = Visibility.Visible;
                    LoadingGrid.Visibility = Visibility.Collapsed;
                }
            }
        }

        private async void StartBtn_Click(object sender, RoutedEventArgs e)
        {
            var response = await APICalls.PauseButtonLock();
            if (response.Succeeded)
            {
                IsButtonLockPaused = true;
                StartGrid.Visibility = Visibility.Collapsed;
                FormGrid.Visibility = Visibility.Visible;
                LoadingGrid.Visibility = Visibility.Collapsed;
                SuccessGrid.Visibility = Visibility.Collapsed;
                FailureGrid.Visibility = Visibility.Collapsed;
            }
            else
            {
                // On failure the grids are left unchanged, so the start grid stays visible for
                // another attempt.
                Growl.Warning(new GrowlInfoModel(response.ErrorMessage, GrowlToken));
            }
        }
    }
}
