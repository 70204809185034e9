/*
 * Runs the second-factor step of an Okta sign-in after the primary login, using state shared
 * through the static GKOktaProfile. When the page loads it reads the enrolled factors from the
 * stored login result and picks a TOTP or security-question factor. It shows the matching grid
 * and, when a stored code or answer exists, submits it without waiting for the user. Manual and
 * automatic submissions call the same GKOkta verify methods with the state token, the selected
 * factor's Id and the Okta URL. Results go to OktaResponseProvider and OktaException failures go
 * to OktaExceptionProvider, both with isPrimary false. GKOktaProfile.Factor must be set before a
 * grid is shown or submitted, because the question label and every verify call read it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

using Okta.Auth.Sdk;
using GateKeeper.OktaAuthentication.Windows;
using GateKeeper.OktaCommon.Windows;

namespace GateKeeper.OktaAccess.Windows
{
	/// <summary>
	/// Interaction logic for OktaMFAPage.xaml
	/// </summary>
	public partial class OktaMFAPage : Page
	{
        #region Event Handlers

        /// <summary>
        /// Raised with user-facing status text each time a grid is shown; submission outcomes are
        /// not reported through it here.
        /// </summary>
        public event EventHandler<string> OnStatusUpdated;

        #endregion //Event Handlers

        #region Private Members

        System.Windows.Window _parentWindow;

        /// <summary>
        /// Set once in Okta2FALogin; the Show methods use them to decide whether to offer the
        /// switch button, and the click handlers check them again.
        /// </summary>
        bool HasTOTPFactor = false;
        bool HasQuestionFactor = false;

        /// <summary>
        /// Snapshot of the enrolled factors, filled on load and searched again by the switch
        /// handlers.
        /// </summary>
        List<OktaFactor> oktaFactors;

        #endregion

        public OktaMFAPage()
        {
            InitializeComponent();
            // Window.GetWindow returns null until the page is hosted in a window, so setup waits
            // for Loaded.
            Loaded += OktaMFAPage_Loaded;
        }

        private async void OktaMFAPage_Loaded(object sender, RoutedEventArgs e)
        {
            _parentWindow = Window.GetWindow(this);

            oktaEmail.Text = GKOktaProfile.OktaResult._embedded.User.Profile.Login;

            await Okta2FALogin();
        }

        /// <summary>
        /// Chooses the factor to show from the primary login result. A stored OTP with a TOTP
        /// factor wins over the question; without a stored OTP the TOTP factor is only
        /// preselected when no question factor is enrolled, and if neither is enrolled no grid is shown.
        /// </summary>
        private async System.Threading.Tasks.Task Okta2FALogin()
        {
            // ToList copies the factors once, so the two Any checks and the later lookups all work
            // on the same list.
            oktaFactors = GKOktaProfile.OktaResult._embedded.Factors.ToList();

            HasTOTPFactor = oktaFactors.Any(x => x.FactorType == FactorType.TokenSoftwareTotp);
            HasQuestionFactor = oktaFactors.Any(x => x.FactorType == FactorType.Question);

            // Example: with TOTP and question both enrolled and a stored OTP of "123456", the TOTP
            // grid opens with that code and it is sent at once; with no stored OTP the question
            // branch runs instead.
            if (HasTOTPFactor && !string.IsNullOrEmpty(GKOktaProfile.OktaCredential.OTP))
            {
                GKOktaProfile.Factor = oktaFactors.FirstOrDefault(x => x.FactorType == FactorType.TokenSoftwareTotp);
                ShowTOTPGrid(GKOktaProfile.OktaCredential.OTP);
                await AutomaticTOTPSubmission();
            }
            else if (HasQuestionFactor)
            {
                GKOktaProfile.Factor = oktaFactors.FirstOrDefault(x => x.FactorType == FactorType.Question);
                // The grid is shown even when no answer is stored; the status text then asks the
                // user for one.
                ShowQuestionGrid(GKOktaProfile.Answer);

                // Without a stored answer nothing is sent, and the user submits through
                // HandleQuestionSubmission.
                if (!string.IsNullOrEmpty(GKOktaProfile.Answer))
                    await AutomaticQuestionSubmission();
            }
            else if (HasTOTPFactor)
            {
                GKOktaProfile.Factor = oktaFactors.FirstOrDefault(x => x.FactorType == FactorType.TokenSoftwareTotp);
                ShowTOTPGrid();
            }
        }

        private void ShowTOTPGrid(string otpCode = "")
        {
            // The status wording shows whether a pre-filled code is about to be sent or the user
            // must type one.
            if (!string.IsNullOrEmpty(otpCode))
                OnStatusUpdated?.Invoke(this, "Sending TOTP code...");
            else
                OnStatusUpdated?.Invoke(this, "Submit TOTP code...");

            // Dispatcher.Invoke runs the updates on the UI thread and blocks until they finish.
            Dispatcher.Invoke(() =>
            {
                // Clears the hidden question box so an answer does not stay in the grid being
                // collapsed.
                oktaQuestion.Password = "";

                OTPGrid.Visibility = Visibility.Visible;
                QuestionGrid.Visibility = Visibility.Collapsed;

                oktaOTP.Text = otpCode;

                // The switch is offered only when the other factor type is enrolled.
                switchToQuestionBtn.Visibility = HasQuestionFactor ? Visibility.Visible : Visibility.Collapsed;
            });
        }

        private void ShowQuestionGrid(string oktaAnswer = "")
        {
            if (!string.IsNullOrEmpty(oktaAnswer))
                OnStatusUpdated?.Invoke(this, "Sending the answer to your secret question...");
            else
                OnStatusUpdated?.Invoke(this, "Submit the answer to your secret question...");

            Dispatcher.Invoke(() =>
            {
                QuestionGrid.Visibility = Visibility.Visible;
                OTPGrid.Visibility = Visibility.Collapsed;

                oktaOTP.Text = "";
                oktaQuestion.Password = oktaAnswer;
                // Reads the question text from GKOktaProfile.Factor, so each caller sets Factor to
                // the question factor first.
                oktaQuestionLabel.Text = GKOktaProfile.Factor.Profile.QuestionText;

                switchToTOTPBtn.Visibility = HasTOTPFactor ? Visibility.Visible : Visibility.Collapsed;
            });
        }

        private async System.Threading.Tasks.Task AutomaticTOTPSubmission()
        {
            try
            {
                // Sends the stored OTP rather than the textbox; ShowTOTPGrid has just put the same
                // value in the box.
                OktaResponseProvider.HandleOktaResult(await GKOkta.VerifyTOTP2FA(
                    GKOktaProfile.OktaCredential.OTP,
                    GKOktaProfile.StateToken,
                    GKOktaProfile.Factor.Id,
                    GKOktaProfile.OktaLaunchSettings.OktaURL), isPrimary: false);
            }
            catch (OktaException x)
            {
                // Failures go to the shared handler with the same isPrimary flag as the success
                // path, rather than being shown on this page.
                OktaExceptionProvider.HandleOktaException(x, isPrimary: false);
            }
        }

        private async System.Threading.Tasks.Task AutomaticQuestionSubmission()
        {
            try
            {
                OktaResponseProvider.HandleOktaResult(await GKOkta.VerifyQuestion2FA(
                    GKOktaProfile.Answer,
                    GKOktaProfile.StateToken,
                    GKOktaProfile.Factor.Id,
                    GKOktaProfile.OktaLaunchSettings.OktaURL), isPrimary: false);
            }
            catch (OktaException x)
            {
                OktaExceptionProvider.HandleOktaException(x, isPrimary: false);
            }
        }

        private async void HandleQuestionSubmission(object sender, RoutedEventArgs e)
        {
            try
            {
                // Keeps the stored answer in step with what the user typed and sets AnswerUpdated.
                // Example: stored "blue", typed "red" gives Answer "red" and the flag true; an
                // unchanged, non-empty answer leaves the flag alone.
                if (string.IsNullOrEmpty(GKOktaProfile.Answer) || GKOktaProfile.Answer != oktaQuestion.Password)
                {
                    GKOktaProfile.Answer = oktaQuestion.Password;
                    GKOktaProfile.AnswerUpdated = true;
                }

                // After the step above, the box's value and GKOktaProfile.Answer are the same.
                OktaResponseProvider.HandleOktaResult(await GKOkta.VerifyQuestion2FA(
                    oktaQuestion.Password,
                    GKOktaProfile.StateToken,
                    GKOktaProfile.Factor.Id,
                    GKOktaProfile.OktaLaunchSettings.OktaURL), isPrimary: false);
            }
            catch (OktaException x)
            {
                OktaExceptionProvider.HandleOktaException(x, isPrimary: false);
            }
        }

        private async void HandleTOTPSubmission(object sender, RoutedEventArgs e)
        {
            try
            {
                // Sends whatever is in the textbox, which may differ from the stored OTP if the
                // user edited it.
                OktaResponseProvider.HandleOktaResult(await GKOkta.VerifyTOTP2FA(
                    oktaOTP.Text,
                    GKOktaProfile.StateToken,
                    GKOktaProfile.Factor.Id,
                    GKOktaProfile.OktaLaunchSettings.OktaURL),  isPrimary: false);
            }
            catch (OktaException x)
            {
                OktaExceptionProvider.HandleOktaException(x, isPrimary: false);
            }
        }

        private void switchToQuestionBtn_Click(object sender, RoutedEventArgs e)
        {
            // Rechecked here because button visibility is the only other guard.
            if (HasQuestionFactor)
            {
                GKOktaProfile.Factor = oktaFactors.FirstOrDefault(x => x.FactorType == FactorType.Question);
                ShowQuestionGrid();
            }
        }

        private void switchToTOTPBtn_Click(object sender, RoutedEventArgs e)
        {
            if (HasTOTPFactor)
            {
                GKOktaProfile.Factor = oktaFactors.FirstOrDefault(x => x.FactorType == FactorType.TokenSoftwareTotp);
                // Pre-fills the stored OTP but does not send it; the user still submits through
                // HandleTOTPSubmission.
                ShowTOTPGrid(GKOktaProfile.OktaCredential.OTP);
            }
        }
    }
}
