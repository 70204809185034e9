using System;
using System.Collections.Generic;
using System.Linq;
using GateKeeper.Common;
using GateKeeper.Cryptography;
using GateKeeper.DataService.Windows;
using GateKeeper.DBSecure.Models;
using GateKeeper.OktaAccess.Windows;
using GateKeeper.OktaAuthentication.Windows;
using GateKeeper.OktaCommon.Windows;
using GateKeeper.Service.Tests;
using Newtonsoft.Json.Linq;
using Xunit;
using FactorType = Okta.Auth.Sdk.FactorType;

namespace GateKeeper.Okta.Tests
{
    /// <summary>
    /// 046's work that runs without WPF, as OktaWindow and its pages join it: the Okta credential from the service
    /// started in this process, its answer kept encrypted in the meta, and the sign-in results handed to the window.
    /// </summary>
    [Collection("service")]
    public class OktaAccessTests : IClassFixture<OktaFixture>
    {
        private const string Pin = "1357";
        private const string BobSecret = "JBSWY3DPEHPK3PXP";
        private static readonly Guid OktaCredentialId = new Guid("0c7a0000-0000-4000-8000-0000000000c1");
        private static GKUser _user;
        private readonly OktaFixture _okta;

        public OktaAccessTests(ServiceFixture service, OktaFixture okta)
        {
            _okta = okta;
            lock (typeof(OktaAccessTests))
                Start(service, okta.Url);
        }

        /// <summary>
        /// A user whose vault holds an Okta credential for the stand-in's URL (its TOTP secret, and the security answer
        /// in the meta as 046 saves it) beside a Windows login, a website and an RDP login that the Okta lookup must pass over; connected
        /// with the PIN.
        /// </summary>
        private static void Start(ServiceFixture service, string oktaUrl)
        {
            if (_user != null)
                return;
            var user = new GKUser { Name = "Olive Access", Email = "olive@localhost" };
            user.Devices.Add(new GKDevice { Type = DeviceType.BluetoothToken, DeviceID = ServiceFixture.Chain, SerialNumber = "GK-0046", PINHash = CommonUtilities.ComputeHash(Pin), PINExpireTime = DateTime.Now.AddYears(1) });
            user.Credentials.Add(new GKCredential { Type = CredentialType.Windows, Username = "olive", Domain = ".", Password = CryptoService.Encrypt("windows-pw") });
            user.Credentials.Add(new GKCredential { Type = CredentialType.Password, Username = "olive", Domain = "intranet.localhost", Password = CryptoService.Encrypt("intranet-pw") });
            user.Credentials.Add(new GKCredential { Type = CredentialType.RDP, Username = "olive", Domain = oktaUrl, Password = CryptoService.Encrypt("rdp-pw") });
            user.Credentials.Add(new GKCredential
            {
                ID = OktaCredentialId, Type = CredentialType.OktaCredential, Username = "bob@localhost", Domain = oktaUrl,
                Password = CryptoService.Encrypt("Difference2"), Secret = CryptoService.Encrypt(BobSecret),
                Meta = ManageCredentials.UpdateMetaObject(new Credential { ID = OktaCredentialId, Meta = "" }, "The Jacquard portrait"),
            });
            Assert.True(service.Manager.DBAccessSecure.AddUserAsync(user).Result);
            Result connect = APICalls.ConnectUser(Pin).Result;
            Assert.True(connect.Succeeded, connect.ErrorMessage);
            _user = user;
        }

        [Fact]
        public void StoredOktaCredentialIsDecryptedAndSignsInWithItsCodeOrItsAnswer()
        {
            var results = new List<(string Status, bool IsPrimary)>();
            EventHandler<OktaResultReceivedEventArgs> received = (s, e) => results.Add((e.OktaResult?.Status, e.IsPrimary));
            OktaResponseProvider.OnOktaResultReceived += received;
            try
            {
                // OktaWindow.GetOktaCredential: the credential whose domain holds the Okta URL, its answer, its password.
                GKOktaProfile.OktaLaunchSettings = new OktaLaunchSettings { Application = "firefox", OktaURL = _okta.Url, RedirectURL = "localhost/portal" };
                var credential = ManageCredentials.FetchOktaCredential().Result;
                Assert.Equal((OktaCredentialId, "bob@localhost"), (credential.ID, credential.Username));
                Assert.Equal(OktaFixture.Code(BobSecret), credential.OTP);
                GKOktaProfile.OktaCredential = credential;
                Assert.Equal("The Jacquard portrait", ManageCredentials.ParseMetaObject(credential));
                credential.Password = ManageCredentials.DecryptOktaCredential(credential.ID).Result.Password;
                Assert.Equal("Difference2", credential.Password);

                // OktaLoginPage, then OktaMFAPage's automatic TOTP submission with the code the service computed.
                var primary = GKOkta.VerifyPassword(credential.Username, credential.Password, _okta.Url).Result;
                OktaResponseProvider.HandleOktaResult(primary, true);
                Assert.Same(primary, GKOktaProfile.OktaResult);
                var totp = primary._embedded.Factors.Single(f => f.FactorType == FactorType.TokenSoftwareTotp);
                OktaResponseProvider.HandleOktaResult(GKOkta.VerifyTOTP2FA(credential.OTP, primary.StateToken, totp.Id, _okta.Url).Result);

                // Switched to the question: the stored answer is submitted.
                var again = GKOkta.VerifyPassword(credential.Username, credential.Password, _okta.Url).Result;
                var question = again._embedded.Factors.Single(f => f.FactorType == FactorType.Question);
                OktaResponseProvider.HandleOktaResult(GKOkta.VerifyQuestion2FA(ManageCredentials.ParseMetaObject(credential), again.StateToken, question.Id, _okta.Url).Result);

                Assert.Equal(new[] { ("MFA_REQUIRED", true), ("SUCCESS", false), ("SUCCESS", false) }, results);
            }
            finally
            {
                OktaResponseProvider.OnOktaResultReceived -= received;
            }
        }

        [Fact]
        public void AnswerIsEncryptedUnderTheCredentialIdAndReplacedBesideOtherMeta()
        {
            var credential = new Credential { ID = Guid.NewGuid(), Meta = "{\"note\":\"kept\"}" };
            credential.Meta = ManageCredentials.UpdateMetaObject(credential, "first answer");
            credential.Meta = ManageCredentials.UpdateMetaObject(credential, "second answer");
            var meta = JObject.Parse(credential.Meta);
            Assert.Equal(new[] { "note", "oktaAnswer" }, meta.Properties().Select(p => p.Name));
            Assert.Equal("kept", (string)meta["note"]);
            Assert.DoesNotContain("answer", (string)meta["oktaAnswer"]);

            // ParseMetaObject reads with the key of the profile's credential: the answer's own, or another's, which fails.
            GKOktaProfile.OktaCredential = credential;
            Assert.Equal("second answer", ManageCredentials.ParseMetaObject(credential));
            GKOktaProfile.OktaCredential = new Credential { ID = Guid.NewGuid() };
            Assert.Null(ManageCredentials.ParseMetaObject(credential));
        }
    }
}
