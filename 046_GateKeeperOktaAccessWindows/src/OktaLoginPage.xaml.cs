/*
 * Fills the login form from a stored Okta credential when the page loads and, if a password is
 * stored too, signs in without user input. The password check goes through GKOkta.VerifyPassword,
 * and the response or OktaException is passed to the shared providers with the primary flag set.
 */
using GateKeeper.OktaAuthentication.Windows;
using GateKeeper.OktaCommon.Windows;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace GateKeeper.OktaAccess.Windows
{
    public partial class OktaLoginPage : Page
    {
        private Window _parentWindow;

        public event EventHandler<string> OnStatusUpdated;

        public OktaLoginPage()
        {
            InitializeComponent();
            this.Loaded += OktaLoginPage_Loaded;
        }

        private async void OktaLoginPage_Loaded(object sender, RoutedEventArgs e)
        {
            _parentWindow = Window.GetWindow(this);

            if (GKOktaProfile.HasCredential)
            {
                this.Dispatcher.Invoke(() => oktaUsername.Text = GKOktaProfile.OktaCredential.Username);

                // A username alone only pre-fills the box; the automatic login runs only when a
                // non-empty password is also stored.
                if (!String.IsNullOrEmpty(GKOktaProfile.OktaCredential.Password))
                {
                    this.Dispatcher.Invoke(() => oktaPassword.Password = GKOktaProfile.OktaCredential.Password);

                    await OktaPasswordLogin();
                }

            }
        }

        private async Task OktaPasswordLogin()
        {
            OnStatusUpdated?.Invoke(this, "Sending username and password to Okta...");

            try
            {
                // The credentials come from the profile, not the form boxes, so the page's fields
                // only mirror what is sent.
                var oktaResult = await GKOkta.VerifyPassword(GKOktaProfile.OktaCredential.Username, GKOktaProfile.OktaCredential.Password, GKOktaProfile.OktaLaunchSettings.OktaURL);

                OktaResponseProvider.HandleOktaResult(oktaResult, true);
            }
            catch (OktaException oe)
            {
                // The true argument marks this failure as coming from the primary password step,
                // matching the success path above.
                OktaExceptionProvider.HandleOktaException(oe, true);
            }
        }
    }
}
