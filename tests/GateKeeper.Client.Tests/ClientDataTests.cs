using System;
using System.Collections.Generic;
using System.Linq;
using GateKeeper.Client.Windows;
using GateKeeper.Client.Windows.ViewModels;
using GateKeeper.Common;
using GateKeeper.Cryptography;
using GateKeeper.DataService.Windows;
using GateKeeper.DBSecure.Models;
using GateKeeper.Service.Tests;
using Xunit;

namespace GateKeeper.Client.Tests
{
    /// <summary>
    /// The main client's data layer and login view model (the parts that run without WPF) against the service started
    /// in this process, as App's start joins them: DataProvider.Instance.Initialize().
    /// </summary>
    [Collection("service")]
    public class ClientDataTests
    {
        private const string Pin = "2468";
        private static GKUser _user;
        private readonly ServiceFixture _service;

        public ClientDataTests(ServiceFixture service)
        {
            _service = service;
            lock (typeof(ClientDataTests))
                Start(service);
        }

        /// <summary>
        /// A user with a near token and a Windows password, signed in with the PIN as the login screen does
        /// (FindCredentials, then ConnectUser); then the client's start of its data provider, once a process.
        /// </summary>
        private static void Start(ServiceFixture service)
        {
            if (_user != null)
                return;
            var user = new GKUser { Name = "Grace Client", Email = "grace@localhost" };
            user.Devices.Add(new GKDevice { Type = DeviceType.BluetoothToken, DeviceID = ServiceFixture.Chain, SerialNumber = "GK12-00001", PINHash = CommonUtilities.ComputeHash(Pin), PINExpireTime = DateTime.Now.AddYears(1) });
            user.Credentials.Add(new GKCredential { Type = CredentialType.Windows, Username = "grace", Domain = ".", Password = CryptoService.Encrypt("g-secret") });
            Assert.True(service.Manager.DBAccessSecure.AddUserAsync(user).Result);

            Result<FindCredentialsInfo> found = APICalls.FindCredentials(Pin).Result;
            Assert.True(found.Succeeded, found.ErrorMessage);
            Assert.True(found.Data.Credentials.Count > 0, found.Data.ResponseCode + " " + found.Data.Message);
            Result connect = APICalls.ConnectUser(Pin).Result;
            Assert.True(connect.Succeeded, connect.ErrorMessage);

            DataProvider.Instance.Initialize();
            _user = user;
        }

        [Fact]
        public void DataProviderHoldsTheConnectedUserDevicesAndCredentials_AndFollowsTheServiceState()
        {
            DataProvider provider = DataProvider.Instance;
            ServiceFixture.Wait(() => provider.User != null && provider.Devices != null && provider.Credentials != null, 15000);
            Assert.Equal((_user.ID, "Grace Client"), (provider.User.UserID, provider.User.UserName));
            Assert.Equal(("GK12-00001", DeviceType.BluetoothToken), (provider.Devices.Single().SerialNumber, provider.Devices.Single().Type));
            Assert.Equal(("grace", "."), (provider.Credentials.Single().Username, provider.Credentials.Single().Domain));
            Assert.Equal(GateKeeperServiceState.Connected, DataProvider.GateKeeperServiceState);

            // The status poll (every second) reports the service going away and coming back, once each.
            var states = new List<GateKeeperServiceState>();
            EventHandler<GateKeeperServiceStateEventArgs> changed = (s, e) => { lock (states) states.Add(e.ServiceState); };
            provider.OnGateKeeperServiceStateChanged += changed;
            try
            {
                _service.Service.ManualStop();
                ServiceFixture.Wait(() => DataProvider.GateKeeperServiceState == GateKeeperServiceState.Disconnected, 30000);
                _service.Service.ManualStart(new string[0]);
                ServiceFixture.Wait(() => DataProvider.GateKeeperServiceState == GateKeeperServiceState.Connected, 30000);
            }
            finally
            {
                provider.OnGateKeeperServiceStateChanged -= changed;
            }
            lock (states)
                Assert.Equal(new[] { GateKeeperServiceState.Disconnected, GateKeeperServiceState.Connected }, states.ToArray());
        }

        [Fact]
        public void LoginViewModelHidesTheLoginAndCountsDownWhileWrongPinsLockAccess()
        {
            var login = new LoginViewModel();
            try
            {
                Assert.True(login.ShowLoginView);
                Assert.True(APICalls.SetSetting("AccessLockThreshold", "2").Result.Succeeded);
                foreach (var wrong in new[] { "1111", "2222" })
                    Assert.Equal(LoginResponseCode.InvalidPIN, APICalls.CPFindCredentialsBluetooth(new CPBluetoothLoginDto { Pin = wrong }).Result.Data.ResponseCode);

                // The service pushes its settings every 5 seconds; the lock lasts 300 seconds by default.
                ServiceFixture.Wait(() => !login.ShowLoginView, 20000);
                Assert.True(login.ShowAccessLockCountsLeft);
                // A login view opened now shows the counter from the settings the provider already holds.
                var opened = new LoginViewModel();
                opened.Dispose();
                Assert.True(opened.ShowAccessLockCountsLeft);
                TimeSpan first = login.AccessLockTimeLeft;
                Assert.InRange(first.TotalSeconds, 250, 300);
                ServiceFixture.Wait(() => login.AccessLockTimeLeft < first - TimeSpan.FromSeconds(3), 20000);

                Assert.True(APICalls.CPClearFailedLoginAttempts().Result.Succeeded);
                ServiceFixture.Wait(() => login.ShowLoginView, 20000);
            }
            finally
            {
                login.Dispose();
                APICalls.CPClearFailedLoginAttempts().Wait();
                APICalls.SetSetting("AccessLockThreshold", "0").Wait();
            }
        }
    }
}
