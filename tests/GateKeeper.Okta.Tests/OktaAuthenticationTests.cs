using System;
using System.IO;
using System.Linq;
using GateKeeper.OktaAuthentication.Windows;
using GateKeeper.OktaCommon.Windows;
using GateKeeper.Stubs.OktaServer;
using OtpNet;
using Xunit;
using FactorType = Okta.Auth.Sdk.FactorType;

namespace GateKeeper.Okta.Tests
{
    /// <summary>
    /// The Okta stand-in with the sample users of okta.json, on a free port of this machine.
    /// </summary>
    public sealed class OktaFixture : IDisposable
    {
        public readonly OktaServer Server = new OktaServer(Path.Combine(Path.GetDirectoryName(typeof(OktaFixture).Assembly.Location), "okta.json"));

        /// <summary>
        /// The Okta URL of the launch settings: the callers put "https://" before it.
        /// </summary>
        public string Url => Server.Host;

        public static string Code(string secret) => new Totp(Base32Encoding.ToBytes(secret)).ComputeTotp();

        public void Dispose() => Server.Dispose();
    }

    /// <summary>
    /// 027's calls of the sign-in steps (GKOkta) against the Okta stand-in, through the SDK stand-in. GKOkta keeps one
    /// client for all callers (enrollment and activation use the last one made), so these take turns with the other
    /// sign-ins of these tests, in the service's collection.
    /// </summary>
    [Collection("service")]
    public class OktaAuthenticationTests : IClassFixture<OktaFixture>
    {
        private readonly string _url;

        public OktaAuthenticationTests(OktaFixture okta)
        {
            _url = okta.Url;
        }

        private static OktaException Refused(Func<System.Threading.Tasks.Task> call) => Assert.ThrowsAsync<OktaException>(call).Result;

        [Fact]
        public void VerifyPasswordSucceedsAsksForFactorsOrIsRefused()
        {
            var ada = GKOkta.VerifyPassword("ada@localhost", "Analytical1", _url).Result;
            Assert.Equal("SUCCESS", ada.Status);
            Assert.False(string.IsNullOrEmpty(ada.SessionToken));
            Assert.Equal(("ada@localhost", "Ada", "Lovelace"), (ada._embedded.User.Profile.Login, ada._embedded.User.Profile.FirstName, ada._embedded.User.Profile.LastName));

            var bob = GKOkta.VerifyPassword("bob@localhost", "Difference2", _url).Result;
            Assert.Equal("MFA_REQUIRED", bob.Status);
            Assert.False(string.IsNullOrEmpty(bob.StateToken));
            Assert.Equal(new[] { FactorType.TokenSoftwareTotp, FactorType.Question }, bob._embedded.Factors.Select(f => f.FactorType));
            Assert.Equal("What is your favorite piece of art?", bob._embedded.Factors.Single(f => f.FactorType == FactorType.Question).Profile.QuestionText);

            // The error answer comes back as an OktaException with Okta's code and summary, the exception's own fields kept.
            var wrong = Refused(() => GKOkta.VerifyPassword("bob@localhost", "difference2", _url));
            Assert.Equal(("E0000004", "Authentication failed", "Authentication failed"), (wrong.ErrorCode, wrong.ErrorSummary, wrong.Message));
            Assert.Empty(wrong.ErrorCauses);

            // No answer at all (nothing listens on the port) is an OktaException too, without a code.
            var down = Refused(() => GKOkta.VerifyPassword("bob@localhost", "Difference2", "127.0.0.1:9"));
            Assert.Null(down.ErrorCode);
            Assert.Empty(down.ErrorCauses);
        }

        [Fact]
        public void TotpFactorIsVerifiedWithTheCurrentCodeOnly()
        {
            var bob = GKOkta.VerifyPassword("bob@localhost", "Difference2", _url).Result;
            var totp = bob._embedded.Factors.Single(f => f.FactorType == FactorType.TokenSoftwareTotp);

            var code = OktaFixture.Code("JBSWY3DPEHPK3PXP");
            var wrong = Refused(() => GKOkta.VerifyTOTP2FA((code[0] == '0' ? '1' : '0') + code.Substring(1), bob.StateToken, totp.Id, _url));
            Assert.Equal(("E0000068", "Your passcode doesn't match our records. Please try again."), (wrong.ErrorCode, wrong.ErrorCauses.Single().ErrorSummary));

            var verified = GKOkta.VerifyTOTP2FA(code, bob.StateToken, totp.Id, _url).Result;
            Assert.Equal("SUCCESS", verified.Status);
            Assert.False(string.IsNullOrEmpty(verified.SessionToken));
        }

        [Fact]
        public void ExpiredPasswordIsChangedUnderThePolicyAndTheNewOneSignsIn()
        {
            var dan = GKOkta.VerifyPassword("dan@localhost", "Expired4", _url).Result;
            Assert.Equal("PASSWORD_EXPIRED", dan.Status);
            var complexity = dan._embedded.Policy.Complexity;
            Assert.Equal((8, 64, 1, 1, 1, 0), (complexity.MinLength, complexity.MaxLength, complexity.MinLowerCase, complexity.MinUpperCase, complexity.MinNumber, complexity.MinSymbol));

            var wrongOld = Refused(() => GKOkta.ChangePassword("Expired5", "Renewed5x", dan.StateToken, _url));
            Assert.Equal(("E0000014", "oldPassword: The credentials provided were incorrect."), (wrongOld.ErrorCode, wrongOld.ErrorCauses.Single().ErrorSummary));
            var weak = Refused(() => GKOkta.ChangePassword("Expired4", "renewed5x", dan.StateToken, _url));
            Assert.Equal(("E0000080", "Password requirements were not met. At least 1 uppercase letter."), (weak.ErrorCode, weak.ErrorCauses.Single().ErrorSummary));

            Assert.Equal("SUCCESS", GKOkta.ChangePassword("Expired4", "Renewed5x", dan.StateToken, _url).Result.Status);
            Assert.Equal("SUCCESS", GKOkta.VerifyPassword("dan@localhost", "Renewed5x", _url).Result.Status);
            Assert.Equal("E0000004", Refused(() => GKOkta.VerifyPassword("dan@localhost", "Expired4", _url)).ErrorCode);
        }

        [Fact]
        public void RequiredTotpIsEnrolledAndActivatedThenTheOptionalQuestion()
        {
            var carol = GKOkta.VerifyPassword("carol@localhost", "Punchcard3", _url).Result;
            Assert.Equal("MFA_ENROLL", carol.Status);
            Assert.All(carol._embedded.Factors, f => Assert.Equal("NOT_SETUP", f.Status));
            Assert.Equal("REQUIRED", carol._embedded.Factors.Single(f => f.FactorType == FactorType.TokenSoftwareTotp).Enrollment);
            Assert.Null(carol._links.Skip);

            // As the enroll page does: enroll, show the QR code, compute the code from the secret and activate with it.
            var enrolled = GKOkta.EnrollTOTP2FA(carol.StateToken, _url).Result;
            Assert.Equal("MFA_ENROLL_ACTIVATE", enrolled.Status);
            var activation = enrolled._embedded.Factor._embedded.Activation;
            var image = GKOkta.GetQRCodeImage(activation._links.Qrcode.Href).Result;
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, image.Take(4));
            Assert.Equal("E0000068", Refused(() => GKOkta.Activate2FAFactor(enrolled.StateToken, enrolled._embedded.Factor.Id, "12345", _url)).ErrorCode);
            var activated = GKOkta.Activate2FAFactor(enrolled.StateToken, enrolled._embedded.Factor.Id, OktaFixture.Code(activation.SharedSecret), _url).Result;

            // The question is optional: it may be skipped, or enrolled with one of the offered questions.
            Assert.Equal("MFA_ENROLL", activated.Status);
            Assert.NotNull(activated._links.Skip);
            var question = activated._embedded.Factors.Single(f => f.FactorType == FactorType.Question);
            var questions = GKOkta.GetSecurityQuestions(question._links.Questions.Href).Result;
            Assert.Contains(questions, q => q.Question == "disliked_food" && q.QuestionText == "What is the food you least liked as a child?");
            Assert.Equal("SUCCESS", GKOkta.EnrollQuestion2FA(activated.StateToken, "disliked_food", questions[0].QuestionText, "Semolina", _url).Result.Status);

            // The next sign-in asks for both enrolled factors.
            var again = GKOkta.VerifyPassword("carol@localhost", "Punchcard3", _url).Result;
            Assert.Equal("MFA_REQUIRED", again.Status);
            Assert.Equal(2, again._embedded.Factors.Length);
        }
    }
}
