/*
 * Collects a Windows user name, domain and password, prefilled with the current account, and
 * exposes them as a NetworkCredential once OK is pressed. Skip closes without building one, so
 * Credential stays null.
 */
using System;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Windows;
using GateKeeper.Common;

namespace GateKeeper.Retail
{
    /// <summary>
    /// Interaction logic for CredentialsDialog.xaml
    /// </summary>
    public partial class CredentialsDialog : Window
    {
        /// <summary>
        /// Built only by the OK handler, and null until then.
        /// </summary>
        private NetworkCredential credential;

        public NetworkCredential Credential
        {
            get
            {
                return credential;
            }
            set
            {
                // Dispatcher.Invoke runs the copy on the window's UI thread, so callers on other
                // threads can prefill the fields.
                this.Dispatcher.Invoke(() =>
                {
                    usernameText.Text = value.UserName;
                    domainText.Text = value.Domain;
                    passwordBox.Password = value.Password;
                });
            }
        }

        public CredentialsDialog()
        {
            InitializeComponent();

            // Get current Windows user
            string username = "", domain = "";
            Native.WhoAmI(ref username, ref domain);
            usernameText.Text = username;
            domainText.Text = domain;

            // Handle buttons
            skipButton.Click += (sender, e) => { Close(); };
            okButton.Click += (sender, e) =>
            {
                // Example: an empty domain box on a machine named PC01 yields a credential for
                // domain PC01.
                domain = domainText.Text;
                // Default to local machine if domain is empty
                if (String.IsNullOrEmpty(domain))
                    domain = Environment.MachineName;

                credential = new NetworkCredential(usernameText.Text, passwordBox.Password, domain);
                Close();
            };
        }
    }
}
