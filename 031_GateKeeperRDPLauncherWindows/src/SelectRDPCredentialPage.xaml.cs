using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

using GateKeeper.Common;
using GateKeeper.RDPLauncherCommon.Windows;

namespace GateKeeper.RDPLauncher.Windows
{
    public partial class SelectRDPCredentialPage : Page
    {
        public event EventHandler<string> OnStatusUpdated;
        public event EventHandler<bool> OnPasswordValidated;

        private readonly List<DisplayCredential> DisplayCredentials = new List<DisplayCredential>();

        public SelectRDPCredentialPage()
        {
            InitializeComponent();
            Loaded += SelectRDPCredentialPage_Loaded;

            // MatchedCredentials must already be filled when the page is built, because the list
            // is copied once here and does not refresh.
            foreach(Credential item in GKRDPProfile.MatchedCredentials)
            {
                DisplayCredentials.Add(new DisplayCredential { DisplayName = item.Domain + "\\" + item.Username, ID = item.ID });
            }
        }

        private void SelectRDPCredentialPage_Loaded(object sender, RoutedEventArgs e)
        {
            rdpUsernameList.ItemsSource = DisplayCredentials;
            rdpUsernameList.DisplayMemberPath = "DisplayName";
            rdpUsernameList.SelectedValuePath = "ID";
            // The first entry is preselected, so a click on submit always has an item to use.
            rdpUsernameList.SelectedIndex = 0;
        }

        private async void SubmitCredentialBtn_Click(object sender, RoutedEventArgs e)
        {
            DisplayCredential selectedCredential = rdpUsernameList.SelectedItem as DisplayCredential;
            // The selection is matched back by ID so that the full credential, including its
            // decrypted password, becomes active.
            GKRDPProfile.RDPCredential = GKRDPProfile.MatchedCredentials.FirstOrDefault(x => x.ID == selectedCredential.ID);

            if(string.IsNullOrEmpty(GKRDPProfile.RDPCredential.Password))
            {
                OnStatusUpdated?.Invoke(this, "Password is empty. Please enter password");
                // Reporting false with an empty password makes the host ask for a password and
                // open the add/update page.
                OnPasswordValidated?.Invoke(null, false);
            }
            else 
            { 
                OnStatusUpdated?.Invoke(this, "Validating domain credential...");

                // When ValidateCredential is off, the stored password is accepted without
                // contacting the domain controller.
                bool passwordValid = true;
                if (GKRDPProfile.RDPLaunchSettings.ValidateCredential)
                {
                    passwordValid = await ManageCredentials.ValidateDomainCredentialAsync(GKRDPProfile.RDPLaunchSettings.Domain, GKRDPProfile.RDPCredential.Username, GKRDPProfile.RDPCredential.Password, GKRDPProfile.RDPLaunchSettings.DCAddress);
                }
                
                if (passwordValid)
                {
                    OnPasswordValidated?.Invoke(null, true);
                }
                else
                {
                    OnPasswordValidated?.Invoke(null, false);
                }
            }
        }
    }

    public class DisplayCredential
    {
        public string DisplayName { get; set; }
        public Guid ID { get; set; }
    }
}
