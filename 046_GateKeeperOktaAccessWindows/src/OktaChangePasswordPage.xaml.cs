/*
 * Shows the password rules from GKOktaProfile.OktaResult's policy when the page loads. It then
 * changes the password through GKOkta.ChangePassword, passing the old password from
 * GKOktaProfile.OktaCredential and GKOktaProfile.StateToken. On a non-null result the new password
 * replaces the stored one and CredentialUpdated is set. The result goes to OktaResponseProvider,
 * and an OktaException goes to OktaExceptionProvider flagged primary. Empty or mismatched fields
 * are reported through OnStatusUpdated before any call is made.
 */
using GateKeeper.OktaAuthentication.Windows;
using GateKeeper.OktaCommon.Windows;

using System;
using System.Windows;
using System.Windows.Controls;

namespace GateKeeper.OktaAccess.Windows
{
    /// <summary>
    /// Interaction logic for OktaChangePasswordPage.xaml
    /// </summary>
    public partial class OktaChangePasswordPage : Page
    {
        private Window _parentWindow;
        public event EventHandler<string> OnStatusUpdated;

        public OktaChangePasswordPage()
        {
            InitializeComponent();
            Loaded += OktaAddOrUpdateCredentialPage_Loaded;
        }

        private void OktaAddOrUpdateCredentialPage_Loaded(object sender, RoutedEventArgs e)
        {
            _parentWindow = Window.GetWindow(this);
            DisplayPasswordRequirements();
        }

        private void DisplayPasswordRequirements()
        {
            // OktaResult and its _embedded must already be set, because only Policy and Complexity
            // are checked for null.
            if (GKOktaProfile.OktaResult._embedded.Policy == null)
            {
                return;
            }

            if (GKOktaProfile.OktaResult._embedded.Policy.Complexity == null)
            {
                return;
            }

            var complexity = GKOktaProfile.OktaResult._embedded.Policy.Complexity;

            // A zero count means the rule is absent, so its line is left untouched. For example,
            // MinLength 8 shows "* At least 8 characters".
            if (complexity.MaxLength != 0)
            {
                MaxLength.Text = $"* Maximum {complexity.MaxLength} characters";
                MaxLength.Visibility = System.Windows.Visibility.Visible;
            }

            if (complexity.MinLength != 0)
            {
                MinLength.Text = $"* At least {complexity.MinLength} characters";
                MinLength.Visibility = System.Windows.Visibility.Visible;
            }

            if (complexity.MinLowerCase != 0)
            {
                MinLowerCase.Text = $"* At least {complexity.MinLowerCase} lowercase letter";
                MinLowerCase.Visibility = System.Windows.Visibility.Visible;
            }

            if (complexity.MinUpperCase != 0)
            {
                MinUpperCase.Text = $"* At least {complexity.MinUpperCase} uppercase letter";
                MinUpperCase.Visibility = System.Windows.Visibility.Visible;
            }

            if (complexity.MinNumber != 0)
            {
                MinNumber.Text = $"* At least {complexity.MinNumber} number";
                MinNumber.Visibility = System.Windows.Visibility.Visible;
            }

            if (complexity.MinSymbol != 0)
            {
                MinSymbol.Text = $"* At least {complexity.MinSymbol} symbol";
                MinSymbol.Visibility = System.Windows.Visibility.Visible;
            }

            // The username rule is shown whenever a complexity object exists, whatever its counts
            // are.
            NoUsername.Visibility = System.Windows.Visibility.Visible;
        }

        private async void submitCredentialBtn_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(oktaPassword.Password) || string.IsNullOrEmpty(oktaConfirmPassword.Password))
            {
                OnStatusUpdated?.Invoke(this, "Password and confirm password cannot be empty");
                return;
            }

            // The comparison is exact and ordinal, so case and trailing spaces count.
            if (oktaPassword.Password != oktaConfirmPassword.Password)
            {
                OnStatusUpdated?.Invoke(this, "Password and confirm password must not be different");
                return;
            }

            try
            {
                // The stored credential's password is sent as the old password, so it must already
                // be filled in when this page is used.
                var result = await GKOkta.ChangePassword(GKOktaProfile.OktaCredential.Password, oktaPassword.Password, GKOktaProfile.StateToken, GKOktaProfile.OktaLaunchSettings.OktaURL);

                if (result != null)
                {
                    GKOktaProfile.CredentialUpdated = true;
                    GKOktaProfile.OktaCredential.Password = oktaPassword.Password;
                }

                // This runs even when the result is null. Unlike the exception branch, no primary
                // flag is passed.
                OktaResponseProvider.HandleOktaResult(result);
            }
            catch (OktaException ex)
            {
                OktaExceptionProvider.HandleOktaException(ex, true);
            }
        }
    }
}
