/*
 * Collects a username and password and checks them with GKOkta.VerifyPassword against the launch
 * settings' OktaURL. It then stores them in GKOktaProfile.OktaCredential, either updating the
 * existing credential or creating a password-type one. The verification result goes to
 * OktaResponseProvider and an OktaException goes to OktaExceptionProvider, both flagged primary.
 * Empty fields are reported through OnStatusUpdated instead, and no call is made.
 */
using GateKeeper.OktaAuthentication.Windows;
using GateKeeper.OktaCommon.Windows;

using System;
using System.Windows;
using System.Windows.Controls;

namespace GateKeeper.OktaAccess.Windows
{
    /// <summary>
    /// Interaction logic for OktaAddOrUpdateCredentialPage.xaml
    /// </summary>
    public partial class OktaAddOrUpdateCredentialPage : Page
    {
        private Window _parentWindow;
        public event EventHandler<string> OnStatusUpdated;

        public OktaAddOrUpdateCredentialPage()
        {
            InitializeComponent();
            Loaded += OktaAddOrUpdateCredentialPage_Loaded;
        }

        private void OktaAddOrUpdateCredentialPage_Loaded(object sender, RoutedEventArgs e)
        {
            _parentWindow = Window.GetWindow(this);

            // Only the username is prefilled, so the user must type the password again.
            if (GKOktaProfile.HasCredential)
            {
                oktaUsername.Dispatcher.Invoke(() => oktaUsername.Text = GKOktaProfile.OktaCredential.Username);
            }
        }

        private async void submitCredentialBtn_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(oktaUsername.Text) || string.IsNullOrEmpty(oktaPassword.Password))
            {
                OnStatusUpdated?.Invoke(this, "Username and password cannot be empty");
                return;
            }

            try
            {
                //Verify if username and password are valid on Okta
                var result = await GKOkta.VerifyPassword(oktaUsername.Text, oktaPassword.Password, GKOktaProfile.OktaLaunchSettings.OktaURL);

                // The credential is stored whatever the verification result contains; only an
                // OktaException skips this step. CredentialUpdated is set only when a credential
                // already existed.
                if (GKOktaProfile.HasCredential)
                {
                    GKOktaProfile.CredentialUpdated = true;
                    GKOktaProfile.OktaCredential.Username = oktaUsername.Text;
                    GKOktaProfile.OktaCredential.Password = oktaPassword.Password;
                }
                else
                {
                    // A new credential takes OktaURL as its Domain, which is what
                    // FetchOktaCredential later matches against.
                    GKOktaProfile.OktaCredential = new Common.Credential
                    {
                        Domain = GKOktaProfile.OktaLaunchSettings.OktaURL,
                        Username = oktaUsername.Text,
                        Password = oktaPassword.Password,
                        Type = Common.CredentialType.Password
                    };
                }

                OktaResponseProvider.HandleOktaResult(result, true);
            }
            catch (OktaException ex)
            {
                OktaExceptionProvider.HandleOktaException(ex, true);
            }
        }
    }
}
