/*
 * Drawer that sets up one-time-password login for a user. The constructor requests OTP setup data
 * for the given email, keeps it in otpSetup and shows its Base64 image in qrImage.
 * verifyButton_Click then sends the user ID, email and secret from that setup, together with the
 * typed code, to the API. Until setup data has arrived, verifyButton_Click does nothing. Known
 * error codes from either call become fixed Growl messages.
 */
using GateKeeper.Client.Windows.Extensions;
using GateKeeper.Client.Windows.Models;
using GateKeeper.Common;
using GateKeeper.DataService.Windows;
using HandyControl.Controls;
using System;
using System.IO;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace GateKeeper.Client.Windows.Views.Drawers
{
    /// <summary>
    /// Interaction logic for OTPSetupDrawer.xaml
    /// </summary>
    public partial class OTPSetupDrawer : UserControl
    {
        /// <summary>
        /// Null until the setup call succeeds; the verify handler depends on it.
        /// </summary>
        private OTPSetup otpSetup;
        private string GrowlToken = "OTPSetupDrawer";

        public OTPSetupDrawer(string email)
        {
            InitializeComponent();
            OTPSetupDrawerView.IsOpen = true;
            otpCode.Focus();
            // Exceptions from the call reach the empty second callback, so they show no message
            // and leave otpSetup null.
            APICalls.OTPSetup(email).Await(
                (x) =>
                {
                    if (!x.Succeeded)
                    {
                        // ErrorMessage holds a status name here and is compared exactly.
                        if (x.ErrorMessage == "Unauthorized")
                            Growl.Warning(new GrowlInfoModel("You must connect your GateKeeper token first.", GrowlToken));
                        else if (x.ErrorMessage == "NotFound")
                            Growl.Warning(new GrowlInfoModel("Cannot find the currently connected user.", GrowlToken));
                        else if (x.ErrorMessage == "InternalServerError")
                            Growl.Warning(new GrowlInfoModel("Cannot connect to GateKeeper Hub.", GrowlToken));
                        else
                            Growl.Warning(new GrowlInfoModel("Unknown error during OTP setup.", GrowlToken));

                        // otpSetup stays null, so Verify does nothing.
                        return;
                    }

                    otpSetup = x.Data;

                    // The Base64 text may come wrapped in double quotes, which are trimmed before
                    // decoding.
                    using (MemoryStream memory = new MemoryStream(Convert.FromBase64String(otpSetup.Base64.Trim('"'))))
                    {
                        BitmapImage bitmapImage = new BitmapImage();
                        bitmapImage.BeginInit();
                        // OnLoad reads the whole stream during EndInit, so the image stays usable
                        // after the using block disposes the stream.
                        bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                        bitmapImage.StreamSource = memory;
                        bitmapImage.EndInit();
                        qrImage.Source = bitmapImage;
                    }
                },
                (x) =>
                {

                }
                );
        }

        private void Close_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            OTPSetupDrawerView.IsOpen = false;
        }

        private void verifyButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            string otpText = otpCode.Text;

            // Clicks are ignored before setup data has arrived or after the setup call failed.
            if (otpSetup == null)
                return;

            // The controls are locked during the request to block a second submission, and both
            // callbacks unlock them.
            verifyButton.IsEnabled = false;
            otpCode.IsEnabled = false;

            APICalls.OTPVerify(otpSetup.UserId, otpSetup.Email, otpSetup.Secret, otpText).Await(
                (result) =>
                {
                    if (!result.Succeeded)
                    {
                        // Here "Unauthorized" means a wrong code, unlike in the setup call.
                        if (result.ErrorMessage == "Unauthorized")
                            Growl.Warning(new GrowlInfoModel("The OTP code was not correct.", GrowlToken));
                        else if (result.ErrorMessage == "NotFound")
                            Growl.Warning(new GrowlInfoModel("The current user was not found.", GrowlToken));
                        else if (result.ErrorMessage == "Conflict")
                            Growl.Warning(new GrowlInfoModel("The email address is already in use.", GrowlToken));
                        else if (result.ErrorMessage == "InternalServerError")
                            Growl.Warning(new GrowlInfoModel("Unable to sync with Hub at this time.", GrowlToken));
                        else
                            Growl.Warning(new GrowlInfoModel("Unknown error during OTP setup.", GrowlToken));
                    }
                    else
                    {
                        Growl.Success(new GrowlInfoModel("Successfully set up your OTP login", GrowlToken));
                    }
                    // On success or failure, the code box is enabled again and cleared for another
                    // attempt.
                    verifyButton.IsEnabled = true;
                    otpCode.IsEnabled = true;
                    otpCode.Text = "";
                },
                (x) =>
                {
                    // Exceptions from the call get the generic message.
                    Growl.Warning(new GrowlInfoModel("Unknown error during OTP setup.", GrowlToken));
                    verifyButton.IsEnabled = true;
                    otpCode.IsEnabled = true;
                    otpCode.Text = "";
                }
                );
        }
    }
}
