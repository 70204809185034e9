/*
 * Walks a user through enrolling Okta MFA factors after an enrollment response has been stored in
 * GKOktaProfile.OktaResult, which must be set before the page is built. On construction it shows
 * the user's name and decides which factor panels to offer. From there the user sets up TOTP,
 * picks and answers a security question, or skips if the response has a skip link. For TOTP the
 * page computes the current code itself and activates the factor at once. Every server reply goes
 * to OktaResponseProvider and every OktaException to OktaExceptionProvider; this page never moves
 * on by itself.
 */
using GateKeeper.OktaAuthentication.Windows;
using GateKeeper.OktaCommon.Windows;
using Okta.Auth.Sdk;
using Okta.Sdk.Abstractions;
using OtpNet;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media.Imaging;
using System.Windows.Navigation;

namespace GateKeeper.OktaAccess.Windows
{
    public partial class OktaMFAEnrollPage : Page
    {
        public event EventHandler<string> OnStatusUpdated;

        public OktaMFAEnrollPage()
        {
            InitializeComponent();

            // Reads the user from the stored response, so that response must carry an embedded
            // user profile when the page is created.
            oktaEmail.Text = GKOktaProfile.OktaResult._embedded.User.Profile.Login;
            oktaUser.Text = GKOktaProfile.OktaResult._embedded.User.Profile.FirstName + " " + GKOktaProfile.OktaResult._embedded.User.Profile.LastName;

            SetupOtherMFAHyperLink();

            ShowOktaMFAOptions();

        }

        private void SetupOtherMFAHyperLink()
        {
            // Clearing first keeps repeated calls from appending the notice twice.
            otherFactorsText.Inlines.Clear();
            otherFactorsText.Inlines.Add("Login to Okta cannot be completed at this time. There are other REQUIRED MFA factors for your account. Please go to ");

            // The link target adds an https scheme in front of the configured Okta URL, while the
            // visible text shows the bare URL.
            Hyperlink oktaLink = new Hyperlink()
            {
                NavigateUri = new Uri("https://" + GKOktaProfile.OktaLaunchSettings.OktaURL)
            };

            oktaLink.Inlines.Add(GKOktaProfile.OktaLaunchSettings.OktaURL ?? "");
            oktaLink.RequestNavigate += Hyperlink_RequestNavigate;
            otherFactorsText.Inlines.Add(oktaLink);

            otherFactorsText.Inlines.Add(" to set them up.");
        }

        /// <summary>
        /// Rereads GKOktaProfile.OktaResult on every call, including when the user returns from a
        /// setup view, so the panels match the current response.
        /// </summary>
        private void ShowOktaMFAOptions()
        {
            OnStatusUpdated?.Invoke(this, "Setup Okta MFA...");

            var allFactors = GKOktaProfile.OktaResult._embedded.Factors.ToList();

            var totpFactor = allFactors.FirstOrDefault(x => x.FactorType == FactorType.TokenSoftwareTotp);

            var securityQuestionFactor = allFactors.FirstOrDefault(x => x.FactorType == FactorType.Question);

            // Required, not-set-up factors other than TOTP and the question cannot be enrolled
            // here; they only decide whether the notice pointing to the Okta site appears.
            var otherRequiredFactors = allFactors.Where(x => x.FactorType != FactorType.TokenSoftwareTotp &&
                                                x.FactorType != FactorType.Question &&
                                                x.Enrollment == "REQUIRED" && x.Status == "NOT_SETUP").ToList();

            List<string> requiredButNotSetupOktaMFAs = new List<string>();

            if (securityQuestionFactor != null && securityQuestionFactor.Enrollment == "REQUIRED" && securityQuestionFactor.Status == "NOT_SETUP")
            {
                requiredButNotSetupOktaMFAs.Add("question");
            }

            if (totpFactor != null && totpFactor.Enrollment == "REQUIRED" && totpFactor.Status == "NOT_SETUP")
            {
                requiredButNotSetupOktaMFAs.Add("totp");
            }

            // A not-set-up factor is offered unless the other factor is the only required pending
            // one. Example: question REQUIRED and NOT_SETUP, TOTP optional and NOT_SETUP gives the
            // list [question], so showTotpPanel is true && (false || false) = false while
            // showQuestionPanel is true. If both are required, both panels show.
            bool showTotpPanel = totpFactor != null && totpFactor.Status == "NOT_SETUP" && (!requiredButNotSetupOktaMFAs.Contains("question") || requiredButNotSetupOktaMFAs.Contains("totp"));
            bool showQuestionPanel = securityQuestionFactor != null && securityQuestionFactor.Status == "NOT_SETUP" && (!requiredButNotSetupOktaMFAs.Contains("totp") || requiredButNotSetupOktaMFAs.Contains("question"));
            var skipLink = GKOktaProfile.OktaResult._links.Skip;

            this.Dispatcher.Invoke(() =>
            {
                // Resets to the choice view, hiding both setup grids and the back button.
                FactorChoiceGrid.Visibility = Visibility.Visible;
                TOTPSetupGrid.Visibility = Visibility.Collapsed;
                QuestionSetupGrid.Visibility = Visibility.Collapsed;
                ReturnToAuthenticatorListBtn.Visibility = Visibility.Collapsed;

                totpSetupPanel.Visibility = showTotpPanel ? Visibility.Visible : Visibility.Collapsed;
                questionSetupPanel.Visibility = showQuestionPanel ? Visibility.Visible : Visibility.Collapsed;
                SkipAuthenticatorBtn.Visibility = skipLink != null ? Visibility.Visible : Visibility.Collapsed;
                // The notice appears only when there is no skip link and at least one other
                // required factor is pending, since then the user can neither skip nor finish
                // here.
                otherFactorsText.Visibility = skipLink == null && otherRequiredFactors.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            });
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            Process.Start(((Hyperlink)sender).NavigateUri.ToString());
            // Marking the event handled stops the page's own navigation from also following the
            // link after Process.Start opens it.
            e.Handled = true;
        }

        private async void totpFactorBtn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var oktaResult = await GKOkta.EnrollTOTP2FA(GKOktaProfile.OktaResult.StateToken, GKOktaProfile.OktaLaunchSettings.OktaURL);

                // Any reply other than MFA_ENROLL_ACTIVATE ends the handler quietly and leaves the
                // choice view in place.
                if (oktaResult == null || oktaResult.Status != "MFA_ENROLL_ACTIVATE") { return; }

                var sharedSecret = oktaResult._embedded.Factor._embedded.Activation.SharedSecret;

                var factorId = oktaResult._embedded.Factor.Id;

                var imageBytes = await GKOkta.GetQRCodeImage(oktaResult._embedded.Factor._embedded.Activation._links.Qrcode.Href);

                var qrCode = ConvertByteArrayToBitmapImage(imageBytes);

                // The code is computed locally from the shared secret, so the activation below
                // needs no code typed by the user.
                var otpCode = GenerateOTP(sharedSecret);

                // Stores the secret as TOTP data on the profile's credential; CredentialUpdated is
                // set only when GKOktaProfile.HasCredential is true.
                GKOktaProfile.OktaCredential.Type = Common.CredentialType.TOTP;

                GKOktaProfile.OktaCredential.Data = sharedSecret;

                if (GKOktaProfile.HasCredential)
                {
                    GKOktaProfile.CredentialUpdated = true;
                }

                this.Dispatcher.Invoke(() =>
                {
                    FactorChoiceGrid.Visibility = Visibility.Collapsed;
                    TOTPSetupGrid.Visibility = Visibility.Visible;
                    QuestionSetupGrid.Visibility = Visibility.Collapsed;
                    ReturnToAuthenticatorListBtn.Visibility = Visibility.Visible;
                    SkipAuthenticatorBtn.Visibility = Visibility.Collapsed;

                    QRCode.Source = qrCode;
                    OTPSecret.Text = sharedSecret;
                    oktaTOTPCode.Text = otpCode;
                });

                // Activation uses the state token from the enrollment reply, not the one in the
                // stored profile result, along with the locally generated code.
                var oktaActivateResult = await GKOkta.Activate2FAFactor(oktaResult.StateToken, factorId, otpCode, GKOktaProfile.OktaLaunchSettings.OktaURL);

                OktaResponseProvider.HandleOktaResult(oktaActivateResult);
            }
            catch (OktaException oe)
            {
                OktaExceptionProvider.HandleOktaException(oe);
            }

        }

        /// <summary>
        /// The stream must be assigned as StreamSource between BeginInit and EndInit for the bytes
        /// to be decoded into the image.
        /// </summary>
        private BitmapImage ConvertByteArrayToBitmapImage(byte[] bytes)
        {
            MemoryStream imageMemStream = new MemoryStream(bytes);
            imageMemStream.Seek(0, SeekOrigin.Begin);
            BitmapImage bi = new BitmapImage();
            bi.BeginInit();
            bi.StreamSource = imageMemStream;
            bi.EndInit();
            return bi;
        }

        /// <summary>
        /// Strips spaces from the secret, decodes it as Base32 and returns the current code with
        /// OtpNet's default Totp settings. Any failure, such as a secret that isn't valid Base32,
        /// returns null instead of throwing.
        /// </summary>
        private string GenerateOTP(string secret)
        {
            try
            {
                string otpSecret = secret.Replace(" ", "");

                var otp = new Totp(Base32Encoding.ToBytes(otpSecret));

                return otp.ComputeTotp();
            }
            catch (Exception)
            {
                return null;
            }

        }

        private async void questionFactorBtn_Click(object sender, RoutedEventArgs e)
        {
            // Switches to the question view before the questions arrive, so the view is already
            // showing while the request is in flight.
            this.Dispatcher.Invoke(() =>
            {
                FactorChoiceGrid.Visibility = Visibility.Collapsed;
                TOTPSetupGrid.Visibility = Visibility.Collapsed;
                QuestionSetupGrid.Visibility = Visibility.Visible;
                ReturnToAuthenticatorListBtn.Visibility = Visibility.Visible;
                SkipAuthenticatorBtn.Visibility = Visibility.Collapsed;
            });

            // The questions link is taken from the first Question factor in the stored response.
            var questions = await GKOkta.GetSecurityQuestions(GKOktaProfile.OktaResult._embedded.Factors.FirstOrDefault(x => x.FactorType == FactorType.Question)._links.Questions.Href);

            this.Dispatcher.Invoke(() =>
            {
                oktaQuestionsList.ItemsSource = questions;
                // Preselecting the first question means the save handler has a selection even if
                // the user never picks one.
                oktaQuestionsList.SelectedIndex = 0;
            });
        }

        private void ReturnToAuthenticatorListBtn_Click(object sender, RoutedEventArgs e)
        {
            ShowOktaMFAOptions();
        }

        private async void oktaQuestionAnswerSaveBtn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Both the question key and its display text are sent, and the answer is also kept
                // on GKOktaProfile.Answer before the request.
                var secQuestion = oktaQuestionsList.SelectedItem as SecurityQuestion;

                GKOktaProfile.Answer = oktaQuestionAnswer.Password;

                var oktaResult = await GKOkta.EnrollQuestion2FA(GKOktaProfile.OktaResult.StateToken, secQuestion.Question, secQuestion.QuestionText, oktaQuestionAnswer.Password, GKOktaProfile.OktaLaunchSettings.OktaURL);

                OktaResponseProvider.HandleOktaResult(oktaResult);
            }
            catch (OktaException oe)
            {
                OktaExceptionProvider.HandleOktaException(oe);
            }
        }

        private void oktaTOTPSubmitButton_Click(object sender, RoutedEventArgs e)
        {

        }

        private async void SkipAuthenticatorBtn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Follows the skip link from the current response with the profile's state token;
                // the button is visible only when that link exists.
                var oktaResult = await GKOkta.StateManagement(GKOktaProfile.OktaResult._links.Skip.Href, GKOktaProfile.StateToken);

                OktaResponseProvider.HandleOktaResult(oktaResult);
            }
            catch (OktaException oe)
            {
                OktaExceptionProvider.HandleOktaException(oe);
            }
        }
    }
}
