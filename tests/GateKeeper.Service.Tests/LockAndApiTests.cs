/*
 * Each test drives the running service and checks what it sends or decides. Signal strength is
 * changed with ServiceFixture.SetRssi, outcomes are polled with ServiceFixture.Wait, and private
 * BLEManager members are reached through reflection. Every test that weakens a signal sets it back
 * to -45 in finally, so later tests in the shared service collection see the device near again.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using GateKeeper.API;
using GateKeeper.BLE;
using GateKeeper.Common;
using GateKeeper.Common.LocalServerDto;
using GateKeeper.Core;
using GateKeeper.DBSecure.Models;
using GateKeeper.Transport;
using Newtonsoft.Json;
using Xunit;

namespace GateKeeper.Service.Tests
{
    /// <summary>
    /// What the service pushes and decides on its own: events on GKEventPipe, the proximity lock, and the local
    /// HTTP API that 006's APIChannel reads.
    /// </summary>
    [Collection("service")]
    public class LockAndApiTests
    {
        /// <summary>
        /// Address of the key seeded for Bob in the proximity lock test.
        /// </summary>
        public const string Fob = "C0:FF:EE:00:00:02";

        /// <summary>
        /// Taking the collection's ServiceFixture makes xUnit create it before any test here runs.
        /// </summary>
        public LockAndApiTests(ServiceFixture service)
        {
        }

        [Fact]
        public void EventSubscriber_GetsTheCurrentUserAndCredentialsAfterTheUserConnects()
        {
            // Disconnecting first means the expected first state is "no user". The handler is
            // attached before subscribing so no event is missed.
            Users.Call("CPDisconnectUser");
            var events = new BlockingCollection<(string Topic, string Data)>();
            Action<string, string> received = (topic, data) => events.Add((topic, data));
            NamedPipeEventClient.EventReceived += received;
            try
            {
                Assert.True(NamedPipeEventClient.WaitUntilConnectedAsync(10000).Result);
                Assert.True(NamedPipeClient.SubscribeAsync(new[] { "CurrentUserUpdated", "CredentialsUpdated" }).Result.Succeeded);
                // Next skips events of other topics and ones that fail the match. Here it waits
                // for a CurrentUserUpdated whose result is unsuccessful.
                Next(events, "CurrentUserUpdated", e => !JsonConvert.DeserializeObject<Result<ConnectedUser>>(e).Succeeded);

                Users.Connect();
                Next(events, "CurrentUserUpdated", e => JsonConvert.DeserializeObject<Result<ConnectedUser>>(e).Data?.UserName == "Alice");
                Next(events, "CredentialsUpdated", e => JsonConvert.DeserializeObject<Result<Credential[]>>(e).Data?.SingleOrDefault()?.Username == "alice");
            }
            finally
            {
                // Detaching the handler and stopping the client keeps later tests from feeding
                // this collection.
                NamedPipeEventClient.EventReceived -= received;
                NamedPipeEventClient.StopAsync().Wait(5000);
            }
        }

        /// <summary>
        /// Waits up to 10 s in total for an event of the given topic whose data passes match. Other
        /// events are discarded.
        /// </summary>
        private static void Next(BlockingCollection<(string Topic, string Data)> events, string topic, Func<string, bool> match)
        {
            var end = DateTime.Now.AddSeconds(10);
            // Each take waits only the time left, clamped at zero, because TryTake rejects a
            // negative timeout. If 3 s pass on unmatched events, the next wait is at most 7 s.
            while (events.TryTake(out var e, end - DateTime.Now > TimeSpan.Zero ? end - DateTime.Now : TimeSpan.Zero))
                if (e.Topic == topic && match(e.Data))
                    return;
            Assert.Fail("no " + topic);
        }

        [Fact]
        public void TokenWalkingAway_LocksWithTheConfiguredMethod()
        {
            // The log's current length marks where this test's own lines begin.
            long logStart = new FileInfo(ServiceFixture.Log).Length;
            var bob = Users.Seed("Bob", Fob, DeviceType.GateKeeper, "1593");
            ServiceFixture.SetRssi(Fob, -45);
            // LockDelay 0 makes the lock follow the weak signal without extra delay.
            Assert.True(Users.Call("SetUserSetting", null, new SetUserSettingDto { Name = "LockDelay", Value = "0" }).Succeeded);
            Assert.True(Users.Call("SetUserSetting", null, new SetUserSettingDto { Name = "ProximityLockMethod", Value = ((int)Common.LockMethod.Windows).ToString() }).Succeeded);

            // The logon screen connects the user it logged in; he has been at his desk for a minute (no lock in the first 30 s).
            var login = new ConnectCredentialDto { UserID = bob.ID, DeviceID = bob.Devices[0].ID, CredentialID = bob.Credentials[0].ID, IsLogin = true };
            // The call connects Bob as a logon does, with session id -1 and IsLogin set.
            Assert.True(Users.Call("CPConnectUser", new { sessionId = -1 }, login).Succeeded);
            ServiceFixture.Wait(() => Manager.Instance.CurrentUser?.UserID == bob.ID, 5000);
            // Backdating the connect time by a minute puts Bob outside the start window, so the
            // weak signal alone decides.
            Manager.Instance.CurrentUser.ConnectTime = DateTime.Now.AddMinutes(-1);
            try
            {
                ServiceFixture.SetRssi(Fob, -90);
                // An RSSI of -90 puts Bob's key far away. The test waits up to 30 s for the
                // service to drop the current user.
                ServiceFixture.Wait(() => Manager.Instance.CurrentUser == null, 30000);
            }
            finally
            {
                ServiceFixture.SetRssi(Fob, -45);
            }

            // Exactly one Lock event is stored for Bob, and the HTTP API reports it with his key
            // address and name.
            Assert.Single(Manager.Instance.DBAccessSecure.GetManyAsync<GKEvent>(e => e.EventType == EventType.Lock && e.UserID == bob.ID).Result);
            var locked = new APIChannel().LockEvents.Single(e => e.User.ID == bob.ID);
            Assert.Equal((Fob, "Bob"), (locked.User.DeviceAddress, locked.User.DisplayName));
            string lines = ServiceFixture.LogSince(logStart);
            Assert.Contains("Locking via Proximity Lock, LockMethod: " + Common.LockMethod.Windows + ", Button/Forced: False", lines);
            Assert.Contains("LaunchApplications::LaunchLockWorkstation", lines);
        }

        [Fact]
        public void KeyUnknownAtItsFirstScan_IsLookedUpAfterTwoMinutes_ThoughItsScansGoOn()
        {
            // Dave's key was first scanned 115 s ago, before it was enrolled; its OTP here is wrong.
            const string key = "C0:FF:EE:00:00:07";
            var dave = new GKUser { Name = "Dave", Email = "dave@example.com" };
            dave.Devices.Add(new GKDevice { Type = DeviceType.GateKeeper, DeviceID = key, SecureKey = Enumerable.Range(1, 16).Select(i => (byte)i).ToArray(), FirmwareVersion = 151 });
            Assert.True(Manager.Instance.DBAccessSecure.AddUserAsync(dave).Result);
            // OtpValidatedDevices maps a device address to a time, a flag and a device. The entry
            // is seeded as if the key was scanned 115 s ago, before Dave's device existed.
            var checkedKeys = (ConcurrentDictionary<string, (DateTime, bool, GKDevice)>)typeof(BLEManager).GetField("OtpValidatedDevices", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Manager.Instance.BLEManager);
            checkedKeys[key] = (DateTime.Now.AddSeconds(-115), true, null);
            var validate = typeof(BLEManager).GetMethod("ValidateScanForOTP", BindingFlags.Instance | BindingFlags.NonPublic);
            Func<bool> scan = () => (bool)validate.Invoke(Manager.Instance.BLEManager, new object[] { new GKScanData { DeviceID = key, Count = 0x0102, OTP = 12345 } });

            // The first scan comes at about 115 s and returns true.
            Assert.True(scan());
            Thread.Sleep(6000);
            // After 6 s the entry is about 121 s old, past two minutes. The key is now looked up,
            // Dave's device is found, and the wrong OTP makes the scan return false.
            Assert.False(scan());
        }

        [Fact]
        public void ShippedModel_LoadsAtStart_DecidesUnlockForTheNearBluetoothToken_LockWhenItIsFar()
        {
            // A model that failed to load at service start would have logged this message.
            Assert.DoesNotContain("Failed to load ai data", ServiceFixture.LogSince(ServiceFixture.LogStart));

            // Alice's Bluetooth token, connected with her PIN, is the tracked one (no lock in the first 30 s).
            Users.Call("CPDisconnectUser");
            Users.Connect();
            // The near token must first yield an Unlock decision.
            ServiceFixture.Wait(() => ServiceFixture.Call<ConnectedUser>("GetUser").Data?.Decision == Common.DecisionType.Unlock, 10000);
            try
            {
                ServiceFixture.SetRssi(ServiceFixture.Chain, -90);
                // Dropping the token to -90 must turn the decision to Lock within 20 s.
                ServiceFixture.Wait(() => ServiceFixture.Call<ConnectedUser>("GetUser").Data?.Decision == Common.DecisionType.Lock, 20000);
            }
            finally
            {
                ServiceFixture.SetRssi(ServiceFixture.Chain, -45);
            }
        }

        [Fact]
        public void HttpApi_ListsNearbyUsers_FindsAndConnectsACredential()
        {
            var alice = Users.Alice;
            Users.Call("CPDisconnectUser");
            var api = new APIChannel();
            // The HTTP server starts listening a little after the service has started.
            ServiceFixture.Wait(() => { try { return api.NearbyUsers.Any(u => u.ID == alice.ID && u.DeviceAddress == ServiceFixture.Chain); } catch (GKAPIException) { return false; } }, 20000);

            // The right PIN yields exactly Alice's one credential, and connecting it makes her the
            // current user.
            var credential = api.FindCredentials(Users.Pin).Credentials.Single();
            Assert.Equal((alice.ID, alice.Credentials[0].ID), (credential.UserID, credential.CredentialID));
            Assert.True(api.ConnectCredential(credential));
            Assert.Equal(alice.ID, Manager.Instance.CurrentUser.UserID);
            // A wrong PIN gives an empty list rather than an error.
            Assert.Empty(api.FindCredentials("1111").Credentials);
        }
    }
}
