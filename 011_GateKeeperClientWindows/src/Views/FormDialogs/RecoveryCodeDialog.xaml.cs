/*
 * Runs a small dialog that asks for the user's PIN and requests a recovery code with it through
 * APICalls. On success it swaps the PIN entry panel for a panel that shows the code with a copy
 * button. The PIN box is cleared after every reply, and each failure is reported as a growl
 * warning chosen from the error text. Hovering over the eye control shows the PIN as plain text
 * until the pointer leaves.
 */
using GateKeeper.Client.Windows.Extensions;
using GateKeeper.Client.Windows.Models;
using GateKeeper.Common;
using GateKeeper.DataService.Windows;
using HandyControl.Controls;
using System.Windows;
using System.Windows.Input;

namespace GateKeeper.Client.Windows.Views.FormDialogs
{
    /// <summary>
    /// Interaction logic for RecoveryCodeDialog.xaml
    /// </summary>
    public partial class RecoveryCodeDialog : System.Windows.Window
    {
        /// <summary>
        /// Token passed with each growl warning raised here.
        /// </summary>
        string GrowlToken = "HomeView";

        public RecoveryCodeDialog()
        {
            InitializeComponent();
            Owner = Application.Current.MainWindow;
            // With DisplayScale 1.5 the window is 240 by 160.
            this.Width = (double)360 / Client.Windows.Properties.Settings.Default.DisplayScale;
            this.Height = (double)240 / Client.Windows.Properties.Settings.Default.DisplayScale;
        }

        /// <summary>
        /// Reads and writes the PIN box directly; the submit call sends this value.
        /// </summary>
        public string ResponseText
        {
            get { return PIN.Password; }
            set { PIN.Password = value; }
        }

        private void SubmitPINButton_Click(object sender, RoutedEventArgs e)
        {
            // Only the success branch changes panels; on any failure the PIN panel stays visible
            // so the user can try again.
            APICalls.GetRecoveryCode(ResponseText).Await(x =>
            {
                if (x.Succeeded)
                {
                    RecoveryCodeText.Text = x.Data;
                    PIN.Password = "";
                    RecoveryCodeStackPanel.Visibility = Visibility.Visible;
                    PINEntryStackPanel.Visibility = Visibility.Hidden;
                }
                else
                {
                    PIN.Password = "";
                    // ErrorMessage is compared with status names; any other text, including null,
                    // falls through to the generic message.
                    if (x.ErrorMessage == "Unauthorized")
                    {
                        Growl.Warning(new GrowlInfoModel("Incorrect PIN", GrowlToken));
                    }
                    else if (x.ErrorMessage == "NotFound")
                    {
                        Growl.Warning(new GrowlInfoModel("User not found", GrowlToken));
                    }
                    else if (x.ErrorMessage == "ServiceUnavailable")
                    {
                        Growl.Warning(new GrowlInfoModel("Unable to sync with the Hub", GrowlToken));
                    }
                    else
                    {
                        Growl.Warning(new GrowlInfoModel("Unknown error while generating recovery code", GrowlToken));
                    }
                }
            }, (err) =>
            {
                // An exception from the call also clears the PIN and shows the generic message.
                PIN.Password = "";
                Growl.Warning(new GrowlInfoModel("Unknown error while generating recovery code", GrowlToken));
            });
        }

        private void PIN_KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Checked on every key release, so submit is enabled only while the PIN contains a
            // non-whitespace character.
            if (string.IsNullOrWhiteSpace(this.ResponseText))
            {
                SubmitPINButton.IsEnabled = false;
            }
            else
            {
                SubmitPINButton.IsEnabled = true;
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void CopyCodeBtn_Click(object sender, RoutedEventArgs e)
        {
            // Copies the text the code block holds, which a successful request sets to the
            // returned code.
            Clipboard.SetText(RecoveryCodeText.Text);
        }

        private void ShowPIN_MouseEnter(object sender, MouseEventArgs e)
        {
            // While the pointer is over the eye, the password box is hidden and a text block
            // showing its content takes its place.
            PIN.Visibility = Visibility.Hidden;
            PINText.Visibility = Visibility.Visible;
            PINText.Text = PIN.Password;
            EyeIcon.Icon = FontAwesome.WPF.FontAwesomeIcon.EyeSlash;
        }

        private void ShowPIN_MouseLeave(object sender, MouseEventArgs e)
        {
            PIN.Visibility = Visibility.Visible;
            PINText.Visibility = Visibility.Hidden;
            // Cleared so the plain PIN does not stay behind in the hidden text block.
            PINText.Text = string.Empty;
            EyeIcon.Icon = FontAwesome.WPF.FontAwesomeIcon.Eye;
        }
    }
}
