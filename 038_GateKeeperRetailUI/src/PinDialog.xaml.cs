/*
 * Collects a PIN twice. The OK handler accepts it only when it is at least four characters long
 * and both boxes match; otherwise it shows a message dialog and leaves the window open.
 */
using GateKeeper.Common.UI;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace GateKeeper.Retail.UI
{
    /// <summary>
    /// Interaction logic for PinDialog.xaml
    /// </summary>
    public partial class PinDialog : Window
    {
        public string Password
        {
            get
            {
                return this.passBox1.Password;
            }
            set
            {
                // The setter fills both boxes through the dispatcher, so it works from any thread
                // and a preset value passes the match check. The getter reads on the calling
                // thread.
                this.Dispatcher.Invoke(() =>
                {
                    this.passBox1.Password = this.passBox2.Password = value;
                });
            }
        }

        public PinDialog()
        {
            InitializeComponent();

            this.okButton.Click += (sender, e) =>
            {
                // validate length
                if(this.passBox1.Password.Length < 4)
                {
                    new MessageDialog("Invalid PIN", "The PIN must be at least 4 characters long.", DialogType.Single, true).ShowDialog();
                    return;
                }

                // verify that both boxes are equal
                if(this.passBox1.Password != this.passBox2.Password)
                {
                    new MessageDialog("Invalid PIN", "The entered PINs do not match.", DialogType.Single, true).ShowDialog();
                    return;
                }

                // Setting DialogResult closes the window and makes ShowDialog return true, after
                // which the caller reads Password.
                this.DialogResult = true;
            };
            
        }
    }
}
