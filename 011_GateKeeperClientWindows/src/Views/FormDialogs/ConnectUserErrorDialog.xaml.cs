/*
 * Fills a modal error window that explains why a user connection failed, choosing a title and a
 * message from the LoginResponseCode passed in. The titles are fixed English text, while the
 * messages are looked up in the assembly's resources for the culture named by the Language
 * setting. Codes that are not errors leave both texts empty, and any code not listed is shown as
 * the invalid PIN case.
 */
using GateKeeper.Client.Windows.Properties;
using Settings = GateKeeper.Client.Windows.Properties.Settings;
using GateKeeper.Common;
using System.Globalization;
using System.Resources;
using System.Windows;

namespace GateKeeper.Client.Windows.Views.FormDialogs
{
    /// <summary>
    /// Interaction logic for ConnectUserErrorDialog.xaml
    /// </summary>
    public partial class ConnectUserErrorDialog : Window
    {
        public ConnectUserErrorDialog(LoginResponseCode responseCode)
        {
            InitializeComponent();
            Owner = Application.Current.MainWindow;
            // Sizes are divided by the display scale, so with DisplayScale 2 the window is 210 by
            // 180.
            this.Width = (double)420 / Settings.Default.DisplayScale; 
            this.Height = (double)360 / Settings.Default.DisplayScale; 

            // Loads the Properties.Resources table from this assembly so that messages can be
            // fetched for an explicit culture instead of the thread's current one.
            ResourceManager rm = new ResourceManager("GateKeeper.Client.Windows.Properties.Resources", typeof(ConnectUserErrorDialog).Assembly);
            // The Language setting is upper-cased before CreateSpecificCulture, which throws
            // CultureNotFoundException if the name matches no culture.
            CultureInfo currentCulture = CultureInfo.CreateSpecificCulture(Settings.Default.Language.ToUpper());

            switch (responseCode)
            {
                // These codes are not failures, so the window is left blank.
                case LoginResponseCode.Success:
                case LoginResponseCode.NeedsMfa:
                case LoginResponseCode.MfaTimeout:
                case LoginResponseCode.MfaCancelled:
                    ConnectUserErrorTitle.Text = "";
                    Message.Text = "";
                    break;

                case LoginResponseCode.NoDevicesInRange:
                    ConnectUserErrorTitle.Text = "Bluetooth not scanning or no tokens in range";
                    Message.Text = rm.GetString("NoBLEError", currentCulture);
                    break;

                case LoginResponseCode.Denied:
                    ConnectUserErrorTitle.Text = "Invalid PIN or Unauthorized User";
                    Message.Text = rm.GetString("InvalidPINError", currentCulture);
                    break;

                case LoginResponseCode.DeviceNotInProximity:
                    ConnectUserErrorTitle.Text = "Token not in UNLOCK range";
                    Message.Text = rm.GetString("DeviceNotInRangeError", currentCulture);
                    break;

                case LoginResponseCode.DeviceNotSeen:
                    ConnectUserErrorTitle.Text = "Unable to find token";
                    Message.Text = rm.GetString("DeviceNotSeenError", currentCulture);
                    break;

                case LoginResponseCode.NoCredentials:
                    ConnectUserErrorTitle.Text = "No valid credentials";
                    Message.Text = rm.GetString("NoCredentialsError", currentCulture);
                    break;

                case LoginResponseCode.OptDenied:
                    ConnectUserErrorTitle.Text = "Invalid OTP code or Unauthorized User";
                    Message.Text = rm.GetString("InvalidOTPError", currentCulture);
                    break;

                // Any other code falls back to the invalid PIN title and message.
                default:
                    ConnectUserErrorTitle.Text = "Invalid PIN or Unauthorized User";
                    Message.Text = rm.GetString("InvalidPINError", currentCulture);
                    break;
            }
        }
    }
}
