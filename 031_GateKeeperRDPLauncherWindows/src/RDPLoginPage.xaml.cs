/*
 * A WPF page that, when loaded, uses a credential already held in GKRDPProfile. It fills in the
 * username and password fields, optionally validates them against the domain controller, and
 * reports the result through its events. If the profile has no credential, the page does nothing
 * on load.
 */
using GateKeeper.Common;
using GateKeeper.DataService.Windows;
using GateKeeper.RDPLauncherCommon.Windows;
using System;
using System.Windows;
using System.Windows.Controls;

namespace GateKeeper.RDPLauncher.Windows
{
    /// <summary>
    /// Interaction logic for RDPLoginPage.xaml
    /// </summary>
    public partial class RDPLoginPage : Page
    {
        /// <summary>
        /// Carries either "Launching RDP Session" or the validation failure message.
        /// </summary>
        public event EventHandler<string> OnStatusUpdated;
        /// <summary>
        /// True means the host may go on to launch; false means the stored credential was rejected.
        /// The sender is null.
        /// </summary>
        public event EventHandler<bool> OnPasswordValidated;
        public RDPLoginPage()
        {
            InitializeComponent();

            this.Loaded += RDPLoginPage_Loaded;

        }

        private async void RDPLoginPage_Loaded(object sender, RoutedEventArgs e)
        {
            // If domain credential was pulled, check saved username and domain to verify password
            // if password does not match or is empty, then proceed request new credentials
            if (GKRDPProfile.HasCredential)
            {

                this.rdpUsername.Text = GKRDPProfile.RDPCredential.Username;

                // An empty stored password leaves the password box empty, and validation then runs
                // with an empty password.
                if (!string.IsNullOrEmpty(GKRDPProfile.RDPCredential.Password))
                {
                    rdpPassword.Password = GKRDPProfile.RDPCredential.Password;

                }

                // When validation is off, the stored credential is accepted without any check.
                var result = true;

                if (GKRDPProfile.RDPLaunchSettings.ValidateCredential)
                {
                    result = await ManageCredentials.ValidateDomainCredentialAsync(GKRDPProfile.RDPLaunchSettings.Domain, this.rdpUsername.Text, rdpPassword.Password, GKRDPProfile.RDPLaunchSettings.DCAddress);
                }

                if (result)
                {
                    OnStatusUpdated?.Invoke(null, "Launching RDP Session");

                    OnPasswordValidated?.Invoke(null, true);
                }
                else
                {
                    // The status message is raised before the false result, so the host has the
                    // message by the time it handles the failure.
                    OnStatusUpdated?.Invoke(null, "Failed to validate domain credential");
                    OnPasswordValidated?.Invoke(null, false);
                }
            }


        }
    }
}
