/*
 * Shows the result of a completed Okta sign-in. When the page loads, it fills in the login name,
 * full name and session token from the shared GKOktaProfile. It then raises OnStatusUpdated with a
 * success message.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using GateKeeper.OktaCommon.Windows;

namespace GateKeeper.OktaAccess.Windows
{
	/// <summary>
	/// Interaction logic for OktaSuccessPage.xaml
	/// </summary>
	public partial class OktaSuccessPage : Page
	{
        #region Event Handlers

        public event EventHandler<string> OnStatusUpdated;

        #endregion //Event Handlers

        #region Private Variables

        private Window _parentWindow;

        #endregion

        public OktaSuccessPage()
        {
            InitializeComponent();
            Loaded += OktaSuccessPage_Loaded;
        }

        private void OktaSuccessPage_Loaded(object sender, RoutedEventArgs e)
        {
            _parentWindow = Window.GetWindow(this);

            oktaEmail.Text = GKOktaProfile.OktaResult._embedded.User.Profile.Login;
            // First and last name are joined with one space, so a missing part leaves a leading or
            // trailing space.
            oktaUser.Text = $"{GKOktaProfile.OktaResult._embedded.User.Profile.FirstName} {GKOktaProfile.OktaResult._embedded.User.Profile.LastName}";

            // The token box is made visible here, so it appears only after the token has been
            // filled in.
            oktaSessionToken.Visibility = Visibility.Visible;
            oktaSessionToken.Text = GKOktaProfile.SessionToken;

            OnStatusUpdated?.Invoke(this, "Okta Login Succeeded!!");
        }
    }
}
