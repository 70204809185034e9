using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using GateKeeper.ADUpdate.Windows;
using GateKeeper.Common;
using GateKeeper.ConnectUser.Windows;
using GateKeeper.Core;
using GateKeeper.Cryptography;
using GateKeeper.DataService.Windows;
using GateKeeper.DBSecure.Models;
using GateKeeper.Service.Tests;
using GateKeeper.Setup.Windows;
using Xunit;
using AppDockService = GateKeeper.AppDock.Windows.Services.DataService;

namespace GateKeeper.HelperApps.Tests
{
    /// <summary>
    /// The service's helper programs against the service started in this process: the code behind their windows
    /// that chooses and calls (012's and 008's HTTP clients, 005's range from the wizard's answers, 007's search for
    /// the AD credential), as their windows call it.
    /// </summary>
    [Collection("service")]
    public class HelperAppsTests
    {
        private const string Pin = "1357";
        private static GKUser _dana;

        public HelperAppsTests(ServiceFixture service)
        {
        }

        /// <summary>
        /// Dana holds the stand-in token with a PIN, a Windows password and three domain credentials: a shared copy of
        /// her own account (it has a parent), someone else's account, then her own (this process's user name).
        /// </summary>
        private static GKUser Dana
        {
            get
            {
                lock (typeof(HelperAppsTests))
                {
                    if (_dana != null)
                        return _dana;
                    var user = new GKUser { Name = "Dana Helper", Email = "dana@localhost" };
                    user.Devices.Add(new GKDevice { Type = DeviceType.BluetoothToken, DeviceID = ServiceFixture.Chain, SerialNumber = "GK12-00014", PINHash = CommonUtilities.ComputeHash(Pin), PINExpireTime = DateTime.MaxValue });
                    user.Credentials.Add(new GKCredential { Type = CredentialType.Windows, Domain = ".", Username = "dana", Password = CryptoService.Encrypt("d-local") });
                    user.Credentials.Add(new GKCredential { Type = CredentialType.Domain, Domain = "corp", Username = Environment.UserName, Password = CryptoService.Encrypt("shared"), ParentCredentialId = Guid.NewGuid() });
                    user.Credentials.Add(new GKCredential { Type = CredentialType.Domain, Domain = "corp.example.com", Username = "someone", Password = CryptoService.Encrypt("other") });
                    user.Credentials.Add(new GKCredential { Type = CredentialType.Domain, Domain = "CORP.example.com.", Username = Environment.UserName.ToUpper(), Password = CryptoService.Encrypt("own-old") });
                    Assert.True(Manager.Instance.DBAccessSecure.AddUserAsync(user).Result);
                    return _dana = user;
                }
            }
        }

        /// <summary>
        /// Signs Dana in with her PIN as the main client's login does (the token must be seen near first).
        /// </summary>
        private static void ConnectDana()
        {
            var dana = Dana;
            if (Manager.Instance.CurrentUser?.UserID != dana.ID)
                ServiceFixture.Wait(() => APICalls.ConnectUser(Pin).Result.Succeeded, 20000);
            ServiceFixture.Wait(() => Manager.Instance.CurrentUser?.Credentials != null, 5000);
        }

        private static void Disconnect() => APICalls.CPDisconnectUser().Wait();

        [Fact]
        public void ConnectUser_FindsTheUsersByPinOverHttp_AndConnectsTheOneFound()
        {
            var dana = Dana;
            Disconnect();
            // The HTTP server starts listening a little after the service, and the token must be seen near.
            FindCredentialsResponse found = null;
            ServiceFixture.Wait(() => { try { found = ConnectUserAPICalls.FindCredentials(Pin); return found.Credentials.Count > 0; } catch (Exception) { return false; } }, 20000);

            // The window connects at once when the credentials name one distinct user.
            Assert.Equal((LoginResponseCode.Success, false), (found.ResponseCode, found.SuperUser));
            var credential = found.Credentials.First();
            Assert.Equal((dana.ID, dana.Devices[0].ID), (credential.UserID, credential.DeviceID));
            Assert.Single(found.Credentials.Select(c => c.UserID).Distinct());
            Assert.Contains(credential.CredentialID, dana.Credentials.Select(c => c.ID));
            Assert.True(ConnectUserAPICalls.ConnectCredential(credential));
            Assert.Equal(dana.ID, Manager.Instance.CurrentUser.UserID);

            // A wrong PIN finds no one; a user the service doesn't know is refused, which the client throws.
            Assert.Empty(ConnectUserAPICalls.FindCredentials("9999").Credentials);
            credential.UserID = Guid.NewGuid();
            Assert.Equal("FindCredentials failed", Assert.Throws<Exception>(() => ConnectUserAPICalls.ConnectCredential(credential)).Message);
        }

        [Fact]
        public void AppDock_ReadsTheConnectedUserSettingsAndStatusOverHttp_AndNotFoundWithNoUser()
        {
            ConnectDana();
            ServiceFixture.Wait(() => AppDockService.GetUser().Result.Succeeded, 20000);
            var user = AppDockService.GetUser().Result;
            Assert.Equal((Dana.ID, "Dana Helper", "dana@localhost"), (user.Data.UserID, user.Data.UserName, user.Data.Email));

            var settings = AppDockService.GetSettings().Result;
            Assert.True(settings.Succeeded, settings.ErrorMessage);
            Assert.Equal(Manager.Instance.CurrentSettings.CredentialRegistrationEnabled, settings.Data.CredentialRegistrationEnabled);

            var status = AppDockService.GetClientStatus().Result;
            Assert.True(status.Succeeded, status.ErrorMessage);
            Assert.Equal(Assembly.GetEntryAssembly().GetName().Version, status.Data.Version);

            Disconnect();
            Assert.Equal((false, "NotFound"), (AppDockService.GetUser().Result.Succeeded, AppDockService.GetUser().Result.ErrorMessage));
            Assert.Equal("NotFound", AppDockService.GetRemoteVersion().Result.ErrorMessage);
        }

        /// <summary>
        /// The wizard's answers (token and sensor places) as TokenPage and ComputerPage store them, and the service's
        /// settings as MainWindow fetches them, through FinishPage's computation.
        /// </summary>
        [Fact]
        public void RangeSetup_RecommendsTheRangeFromTheAnswers_AndYieldsToTheServicePolicies()
        {
            var cases = new[]
            {
                (TokenLocation.Belt, SensorLocation.BelowDesk, 0, 0),
                (TokenLocation.Lanyard, SensorLocation.Monitor, 0, 0),
                (TokenLocation.Badge, SensorLocation.BelowDesk, 1, 1),
                (TokenLocation.Belt, SensorLocation.AboveDesk, 1, 1),
                (TokenLocation.Pocket, SensorLocation.Monitor, 2, 2),
                (TokenLocation.Lanyard, SensorLocation.Obstructed, 2, 2),
            };
            SetupInformation.Settings = APICalls.GetSettings().Result.Data;
            foreach (var (token, sensor, lockRange, unlockRange) in cases)
            {
                var range = Recommend(token, sensor);
                Assert.Equal((token, sensor, lockRange, unlockRange), (token, sensor, range.Lock, range.Unlock));
            }

            GKSettings current = Manager.Instance.CurrentSettings;
            try
            {
                // A Close lock fixed by the hub's policy keeps the unlock range from Far.
                current.LockRange = 0;
                current.LockRangePolicy = true;
                SetupInformation.Settings = APICalls.GetSettings().Result.Data;
                var pocket = Recommend(TokenLocation.Pocket, SensorLocation.Monitor);
                Assert.Equal((2, 1), (pocket.Lock, pocket.Unlock));

                // A Far unlock fixed by policy keeps the lock range from Close.
                current.LockRangePolicy = false;
                current.UnlockRange = 2;
                current.UnlockRangePolicy = true;
                SetupInformation.Settings = APICalls.GetSettings().Result.Data;
                var belt = Recommend(TokenLocation.Belt, SensorLocation.BelowDesk);
                Assert.Equal((1, 0), (belt.Lock, belt.Unlock));
            }
            finally
            {
                current.LockRange = current.UnlockRange = 1;
                current.LockRangePolicy = current.UnlockRangePolicy = false;
            }
        }

        private static RangeValues Recommend(TokenLocation token, SensorLocation sensor)
        {
            SetupInformation.TokenLocation = token;
            SetupInformation.SensorLocation = sensor;
            var range = SetupInformation.CalculateLockAndUnlockRange();
            return SetupInformation.ValidateRangeConditions(SetupInformation.Settings, range);
        }

        /// <summary>
        /// ADUpdate started with no arguments (the client's request) or with a credential id and the days to expiry
        /// (the service's expiry check). This machine is set as joined to the domain "corp.example.com".
        /// </summary>
        [Fact]
        public void ADUpdate_ChoosesTheSignedInUsersOwnDomainCredential_FromItsArguments()
        {
            var dana = Dana;
            GKCredential shared = dana.Credentials[1], other = dana.Credentials[2], own = dana.Credentials[3];
            var status = new List<(string, bool)>();
            bool shown = false;
            Credential Find(string id, string expiryDays)
            {
                status.Clear();
                shown = false;
                return new ADCredentialFinder(id, expiryDays, (text, error) => status.Add((text, error)), () => { }, () => shown = true).FindMatchedCredential().Result;
            }

            // Not joined to a domain (as here): nothing is offered.
            Assert.Null(Find(null, null));
            Assert.Equal(("This machine is not joined to an on-premise Active Directory domain.", true), status.Last());

            SetJoinedDomain(LogonAuthority.OnPremDomain, "corp.example.com");
            try
            {
                Disconnect();
                Assert.Null(Find(null, null));
                Assert.Equal(("GateKeeper User not connected. Please login with your GateKeeper token and try again.", true), status.Last());

                ConnectDana();
                // No arguments: the user's own domain account, past the shared copy and someone else's.
                Assert.Equal(own.ID, Find(null, null)?.ID);
                Assert.Equal((("Would you like to change the password for this account?", false), true), (status.Last(), shown));
                Assert.Contains(shared.ID, APICalls.GetCredentials().Result.Data.Select(c => c.ID));

                // An id and the days to expiry: that credential only, if it is the user's own.
                Assert.Equal(own.ID, Find(own.ID.ToString(), "5")?.ID);
                Assert.Equal(("Your password is expiring in 5 days. Do you want to change it now?", false), status.Last());
                foreach (var notOwn in new[] { other, shared })
                {
                    Assert.Null(Find(notOwn.ID.ToString(), "5"));
                    Assert.Equal((("The provided credential does not match your Active Directory credentials.", true), false), (status.Last(), shown));
                }
            }
            finally
            {
                SetJoinedDomain(LogonAuthority.LocalMachine, null);
            }
        }

        /// <summary>
        /// Sets the machine's join state that MachineDomainUtilities would read from Netapi32 on Windows.
        /// </summary>
        private static void SetJoinedDomain(LogonAuthority authority, string domain)
        {
            var type = typeof(MachineDomainUtilities);
            type.GetField("_logonAuthority", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, authority);
            type.GetField("_joinedDomain", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, domain);
        }
    }
}
