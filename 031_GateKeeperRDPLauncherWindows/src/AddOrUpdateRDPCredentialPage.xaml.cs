/*
 * A WPF page that collects an RDP username and password and stores them as the profile's
 * credential. It can first check them against the domain controller. The Loaded handler fills in
 * the username from an existing credential. The submit handler rejects empty fields, disables the
 * inputs and validates when the launch settings ask for it. It then replaces
 * GKRDPProfile.RDPCredential and reports the outcome through OnPasswordValidated, while status
 * text for the host goes out through OnStatusUpdated.
 */
using GateKeeper.Common;
using GateKeeper.RDPLauncherCommon.Windows;
using Serilog;
using System;
using System.Windows;
using System.Windows.Controls;

namespace GateKeeper.RDPLauncher.Windows
{
    /// <summary>
    /// Interaction logic for AddOrUpdateRDPCredentialPage.xaml
    /// </summary>
    public partial class AddOrUpdateRDPCredentialPage : Page
    {
        /// <summary>
        /// Carries user-facing text, such as the empty-field message or the notice that validation
        /// has started.
        /// </summary>
        public event EventHandler<string> OnStatusUpdated;
        /// <summary>
        /// Raised with true once the credential has been written to the profile and with false when
        /// validation rejects it; the sender is null.
        /// </summary>
        public event EventHandler<bool> OnPasswordValidated;
        public AddOrUpdateRDPCredentialPage()
        {
            InitializeComponent();
            // The controls start enabled; DisableUI turns them off while a submit is in progress.
            EnableUI();

            this.Loaded += AddOrUpdateRDPCredential_Loaded;
        }

        private void AddOrUpdateRDPCredential_Loaded(object sender, RoutedEventArgs e)
        {
            // Only the username is filled in, so the user has to type the password again.
            if (GKRDPProfile.HasCredential)
            {
                rdpUsername.Text = GKRDPProfile.RDPCredential.Username;
            }
        }

        private async void SubmitCredentialBtn_Click(object sender, RoutedEventArgs e)
        {
            // Both fields must be non-empty. In that case the page returns before disabling
            // anything, so the user can correct the input.
            if (string.IsNullOrEmpty(rdpUsername.Text) || string.IsNullOrEmpty(rdpPassword.Password))
            {
                OnStatusUpdated?.Invoke(this, "Username and password cannot be empty");
                return;
            }

            DisableUI();

            if (GKRDPProfile.RDPLaunchSettings.ValidateCredential)
            {
                OnStatusUpdated?.Invoke(this, "Validating domain credential...");
            }

            // When validation is switched off, result stays true and the entered values are
            // accepted as they are.
            var result = true;

            if (GKRDPProfile.RDPLaunchSettings.ValidateCredential)
            {
                // Passes if either of the two directory checks accepts the pair; the domain and
                // the controller address come from the launch settings.
                result = await ManageCredentials.ValidateDomainCredentialAsync(GKRDPProfile.RDPLaunchSettings.Domain, rdpUsername.Text, rdpPassword.Password, GKRDPProfile.RDPLaunchSettings.DCAddress);
            }

            if (result)
            {
                // With no existing credential, a new one is built without an ID.
                if (!GKRDPProfile.HasCredential)
                {
                    GKRDPProfile.RDPCredential = new Credential()
                    {
                        Username = rdpUsername.Text,
                        Password = rdpPassword.Password,
                        Domain = GKRDPProfile.RDPLaunchSettings.Domain,
                        Type = CredentialType.RDP
                    };
                }
                else
                {   
                    // Keeps the existing credential's ID and sets UpdatedCredential, which marks
                    // this as a change to a stored record rather than a new one.
                    GKRDPProfile.RDPCredential = new Credential() {
                        ID = GKRDPProfile.RDPCredential.ID,
                        Username = rdpUsername.Text,
                        Password = rdpPassword.Password,
                        Domain = GKRDPProfile.RDPLaunchSettings.Domain,
                        Type = CredentialType.RDP
                    };

                    GKRDPProfile.UpdatedCredential = true;
                }

                OnPasswordValidated?.Invoke(null, true);

            }
            else
            {
                // The profile's credential is left as it was.
                OnPasswordValidated?.Invoke(null, false);
            }

        }

        private void DisableUI()
        {
            rdpUsername.IsEnabled = false;
            rdpPassword.IsEnabled = false;
            submitCredentialBtn.IsEnabled = false;
        }

        private void EnableUI()
        {
            rdpUsername.IsEnabled = true;
            rdpPassword.IsEnabled = true;
            submitCredentialBtn.IsEnabled = true;
        }
    }
}
