/*
 * Runs OTP enrollment for one email address. The constructor asks the API for a setup record and
 * shows its Base64 QR image. The verify button sends the record's user ID, email and secret,
 * together with the typed code, back to OTPVerify. Known error strings from either call are mapped
 * to friendly messages. A user-disconnect event from the shared DataProvider clears the record and
 * the image, which turns verify into a no-op. The subscription is removed when the drawer unloads.
 */
using GateKeeper.Client.Windows.Models;
using GateKeeper.Common;
using GateKeeper.DataService.Windows;
using HandyControl.Controls;
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using GateKeeper.Client.Windows.Extensions;


namespace GateKeeper.Client.Windows.Views.Drawers
{
    /// <summary>
    /// Interaction logic for OTPSetupDrawer.xaml
    /// </summary>
    public partial class OTPSetupDrawer : UserControl
    {
        private string GrowlToken = "OTPSetupDrawer";
        private OTPSetup otpSetup;

        public OTPSetupDrawer(string email)
        {
            InitializeComponent();
            // Unloaded is hooked before the disconnect subscription below, so that subscription
            // can always be removed.
            OTPSetupDrawerView.Unloaded += OTPSetupDrawerView_Unloaded;
            OTPSetupDrawerView.IsOpen = true;
            otpCode.Focus();
            APICalls.OTPSetup(email, null).Await(x =>
            {
                if (!x.Succeeded)
                {
                    if (x.ErrorMessage == "Unauthorized")
                    {
                        Growl.Warning(new GrowlInfoModel("You must connect your GateKeeper token first.", GrowlToken));
                    }
                    else if (x.ErrorMessage == "NotFound")
                    {
                        Growl.Warning(new GrowlInfoModel("Cannot find the currently connected user.", GrowlToken));
                    }
                    else if (x.ErrorMessage == "InternalServerError")
                    {
                        Growl.Warning(new GrowlInfoModel("Cannot connect to GateKeeper Hub.", GrowlToken));
                    }
                    else
                    {
                        Growl.Warning(new GrowlInfoModel("Unknown error during OTP setup.", GrowlToken));
                    }
                    return;
                }

                // The stored record is what verifyButton_Click needs; while it is null, verifying
                // does nothing.
                otpSetup = x.Data;
                // Surrounding double quotes are trimmed before decoding the Base64 image.
                using (var stream = new MemoryStream(Convert.FromBase64String(otpSetup.Base64.Trim('"'))))
                {
                    var image = new BitmapImage();
                    image.BeginInit();
                    // OnLoad makes the image read the whole stream during EndInit, so it stays
                    // valid after the using block disposes the stream.
                    image.CacheOption = BitmapCacheOption.OnLoad;
                    image.StreamSource = stream;
                    image.EndInit();
                    qrImage.Source = image;
                }
            }, 
            err => { 
            });
            // DataProvider.Instance is shared, so this handler must be removed in the Unloaded
            // handler.
            DataProvider.Instance.OnUserDisconnected += Instance_OnUserDisconnected;
        }

        private void OTPSetupDrawerView_Unloaded(object sender, RoutedEventArgs e)
        {
            DataProvider.Instance.OnUserDisconnected -= Instance_OnUserDisconnected;
        }

        private void Instance_OnUserDisconnected(object sender, EventArgs e)
        {
            // The clearing runs through the Dispatcher because WPF controls may only be changed on
            // their UI thread.
            this.Dispatcher.InvokeAsync(() => {
                otpSetup = null;
                qrImage.Source = null;
            });
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            OTPSetupDrawerView.IsOpen = false;
        }

        private void verifyButton_Click(object sender, RoutedEventArgs e)
        {
            // Nothing is sent until a setup record has loaded, or after a disconnect has cleared
            // it.
            if (otpSetup == null)
                return;

            var otp = otpCode.Text;
            // The inputs are disabled while the request is pending, and both callbacks enable them
            // again.
            verifyButton.IsEnabled = false;
            otpCode.IsEnabled = false;
            APICalls.OTPVerify(otpSetup.UserId, otpSetup.Email,otpSetup.Secret,otp, null).Await(x => {
                if (!x.Succeeded)
                {
                    if (x.ErrorMessage == "Unauthorized")
                    {
                        Growl.Warning(new GrowlInfoModel("The OTP code was not correct.", GrowlToken));
                    }
                    else if (x.ErrorMessage == "NotFound")
                    {
                        Growl.Warning(new GrowlInfoModel("The current user was not found.", GrowlToken));
                    }
                    else if (x.ErrorMessage == "Conflict")
                    {
                        Growl.Warning(new GrowlInfoModel("The email address is already in use.", GrowlToken));
                    }
                    else if (x.ErrorMessage == "InternalServerError")
                    {
                        Growl.Warning(new GrowlInfoModel("Unable to sync with Hub at this time.", GrowlToken));
                    }
                    else
                    {
                        Growl.Warning(new GrowlInfoModel("Unknown error during OTP setup.", GrowlToken));
                    }
                }
                else
                {
                    Growl.Success(new GrowlInfoModel("Successfully set up your OTP login", GrowlToken));
                }
                verifyButton.IsEnabled = true;
                otpCode.IsEnabled = true;
                // The typed code is cleared after every attempt, whether it succeeded or failed.
                otpCode.Text = "";
            }, err => {
                Growl.Warning(new GrowlInfoModel("Unknown error during OTP setup.", GrowlToken));
                verifyButton.IsEnabled = true;
                otpCode.IsEnabled = true;
                otpCode.Text = "";
            });
        }
    }
}
