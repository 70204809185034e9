/*
 * Runs the service against the hub that HubFixture plays. The tests cover a registration the hub's
 * licence refuses, a hub user arriving locally, credentials syncing both ways, a firmware update
 * that is not due, a setting the hub sends as no policy, heartbeat, logs and scans,
 * credential-provider lookups on the hub, and a hub that stops answering. Each test acts through
 * ServiceFixture.Call or HubFixture.Step, whose result is read as SyncCodes flags. It then checks
 * both sides: the local secure database through Manager.Instance, and the calls the hub recorded
 * through _fixture.Hub.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using GateKeeper.Common;
using GateKeeper.Common.LocalServerDto;
using GateKeeper.Core;
using GateKeeper.Core.HubAccess;
using GateKeeper.Cryptography;
using GateKeeper.Service.Tests;
using Xunit;

namespace GateKeeper.Hub.Tests
{
    /// <summary>
    /// All tests in the hub collection share one HubFixture and run one after another. Hub records,
    /// local users and settings left by one test are therefore what the next one starts from.
    /// </summary>
    [Collection("hub")]
    public class HubSyncTests
    {
        /// <summary>
        /// Id of a credential the hub holds. The sync test deletes it on the hub and then expects
        /// it gone from Alice's local credentials.
        /// </summary>
        private static readonly Guid MailCredential = new Guid("a1a1a1a1-0000-4000-8000-0000000000c2");
        private readonly HubFixture _fixture;

        /// <summary>
        /// xUnit passes in the collection's shared fixture. Its Hub member gives access to the
        /// hub's recorded calls and data.
        /// </summary>
        public HubSyncTests(HubFixture fixture)
        {
            _fixture = fixture;
        }

        [Fact]
        public void RegistrationIsRefusedByTheHubLicenceAndSavesNoUser()
        {
            // The hub does receive the user, since a PostUser call with this email is recorded. It
            // answers with error 700, which the service must pass back with its message while
            // storing no local user.
            var result = ServiceFixture.Call<RegisterSuccessDto>("Register", payload: new RegisterDto
            {
                DeviceID = "C0:FF:EE:00:00:04", SerialNumber = "AN-0004", Type = (int)DeviceType.MobilePhone,
                DisplayName = "Dan Dale", Email = "dan@example.com", Pin = "8642"
            });

            Assert.False(result.Succeeded);
            Assert.Equal(700, result.ErrorCode);
            Assert.Equal("No active licenses for Hub", result.ErrorMessage);
            Assert.Contains(_fixture.Hub.Calls("PostUser"), x => (string)x["Email"] == "dan@example.com");
            Assert.DoesNotContain(Manager.Instance.DBAccessSecure.GetUsersAsync().Result, x => x.Email == "dan@example.com");
        }

        [Fact]
        public void HubUserArrivesWithTokenAndCredentialAndConnectsWithPin()
        {
            // Alice is local only because the hub sync brought her in, together with her Bluetooth
            // token and a Windows credential.
            var alice = HubFixture.LocalUser(HubFixture.Alice);
            Assert.Equal("Alice Archer", alice.Name);
            Assert.Contains(alice.Devices, x => x.DeviceID == ServiceFixture.Chain && x.Type == DeviceType.BluetoothToken);
            // The local store keeps the password encrypted, so it is decrypted before being
            // compared with the clear text.
            Assert.Contains(alice.Credentials, x => x.Username == "alice" && CryptoService.Decrypt(x.Password) == "alice-windows-pw");

            // PIN 1234 is the one that makes the hub-provided Alice the service's current user.
            var connect = ServiceFixture.Call<object>("ConnectUser", new { pin = "1234" });
            Assert.True(connect.Succeeded, connect.ErrorMessage);
            Assert.Equal(HubFixture.Alice, Manager.Instance.CurrentUser.UserID);
        }

        [Fact]
        public void CredentialCreatedLocallyReachesHubAndOneDeletedOnHubGoesLocally()
        {
            Assert.True(HubFixture.ConnectAlice().Succeeded);
            var created = ServiceFixture.Call<object>("CreateCredential", payload: new UpdateCredentialDto { Type = CredentialType.Web, Domain = "shop.example.com", Username = "alice-shop", Password = "shop-pw" });
            Assert.True(created.Succeeded, created.ErrorMessage);
            // The hub's copy of the new credential holds the password exactly as sent, with no
            // decryption needed. This differs from the local store checked with Decrypt above.
            Assert.Contains(_fixture.Hub.User(HubFixture.Alice)["Credentials"], x => (string)x["Username"] == "alice-shop" && (string)x["Password"] == "shop-pw");

            Assert.True(_fixture.Hub.DeleteCredential(MailCredential));
            // Deleting on the hub alone changes nothing locally; the SyncComputer step is what
            // pulls the removal down.
            HubFixture.Step("SyncComputer");
            Assert.DoesNotContain(HubFixture.LocalUser(HubFixture.Alice).Credentials, x => x.ID == MailCredential);
        }

        [Fact]
        public void FirmwareUpdateNotDueForTheKey_KeepsItsSecureKeyHereAndOnTheHub()
        {
            // Updates are off unless the hub allows them, and Alice's token is no GateKeeper key: nothing is flashed.
            Assert.True(HubFixture.ConnectAlice().Succeeded);
            // The device's key is replaced with a known 16-byte value: Range(1, 16) gives the
            // bytes 0x01 to 0x10. That makes any rewrite by an update detectable.
            var device = Manager.Instance.DBAccessSecure.GetDeviceAsync(x => x.DeviceID == ServiceFixture.Chain).Result;
            var key = device.SecureKey;
            device.SecureKey = Enumerable.Range(1, 16).Select(i => (byte)i).ToArray();
            Assert.True(Manager.Instance.DBAccessSecure.UpdateDeviceAsync(device).Result);
            try
            {
                // UpdateFirmware is a non-public instance method with no parameters, so it is
                // reached by reflection and invoked with null arguments. False means nothing was
                // flashed.
                Assert.False((bool)typeof(BLEManager).GetMethod("UpdateFirmware", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(Manager.Instance.BLEManager, null));
                // The key read back must still equal the one written above, and no PutDevice call
                // may reach the hub with a new key.
                Assert.Equal(device.SecureKey, Manager.Instance.DBAccessSecure.GetDeviceAsync(x => x.DeviceID == ServiceFixture.Chain).Result.SecureKey);
                Assert.Empty(_fixture.Hub.Calls("PutDevice"));
            }
            finally
            {
                // The original key is restored even when an assertion fails, so later tests in the
                // shared collection see Alice's token unchanged.
                device.SecureKey = key;
                Manager.Instance.DBAccessSecure.UpdateDeviceAsync(device).Wait();
            }
        }

        [Fact]
        public void SettingTheHubSendsAsNoPolicy_LeavesTheComputersValue()
        {
            // hub.json sends ShowConnectUser off, as no policy: the computer keeps its own value (on by default).
            HubFixture.Step("SyncComputer");
            // Comparing the tuple shows both the value and the policy flag in one failure message.
            // The value stays true and the flag stays false.
            Assert.Equal((true, false), (Manager.Instance.CurrentSettings.ShowConnectUser, Manager.Instance.CurrentSettings.ShowConnectUserPolicy));
        }

        [Fact]
        public void HeartbeatLogsAndScansReachHub()
        {
            Assert.True(HubFixture.ConnectAlice().Succeeded);
            Assert.True(HubFixture.Heartbeat());
            // The heartbeat the hub received must carry the connected user's id.
            Assert.Contains(_fixture.Hub.Calls("Heartbeat"), x => (Guid)x["UserId"] == HubFixture.Alice);

            HubFixture.Step("PostLogs");
            Assert.Contains(_fixture.Hub.Calls("PostLogs"), x => x["Events"].Any());
            // After PostLogs has sent events to the hub, the local GKEvent table is expected to be
            // empty.
            Assert.Empty(Manager.Instance.DBAccessSecure.GetManyAsync<GateKeeper.DBSecure.Models.GKEvent>().Result);

            // Scans may not have been collected yet, so the PostScans step is retried until it
            // returns nonzero, for at most 15000 ms.
            ServiceFixture.Wait(() => HubFixture.Step("PostScans") != 0, 15000);
            Assert.Contains(_fixture.Hub.Calls("PostScans"), x => x["Scans"].Any(s => (string)s["DeviceAddress"] == ServiceFixture.Chain));
        }

        [Fact]
        public void CredentialProviderFindsUsersOnHubByEmailAndRecoveryCode()
        {
            var bob = ServiceFixture.Call<CPFindUserByEmailResponse>("CPFindUserByEmail", new { email = "bob@example.com" });
            Assert.True(bob.Succeeded, bob.ErrorMessage);
            Assert.Equal("Bob Baker", bob.Data.Name);
            // The lookup by email goes to the hub, as the recorded CPUserByEmailOnHub call shows.
            Assert.Contains(_fixture.Hub.Calls("CPUserByEmailOnHub"), x => (string)x["Email"] == "bob@example.com");

            var carol = ServiceFixture.Call<CPUpdateResponse>("CPValidateRecoveryCode", payload: new CPAdminOrRecoveryCodeAccessDto { Password = "CAROL-RC-7" });
            Assert.True(carol.Succeeded, carol.ErrorMessage);
            // A valid recovery code for Carol leaves her user in the local database under this id.
            Assert.NotNull(HubFixture.LocalUser(new Guid("c3c3c3c3-0000-4000-8000-000000000003")));

            // An email the hub does not know gives an unsuccessful result.
            Assert.False(ServiceFixture.Call<CPFindUserByEmailResponse>("CPFindUserByEmail", new { email = "nobody@example.com" }).Succeeded);

            // The hub mails the one-time code to the user; the logon screen that asked gets no code back.
            var otp = ServiceFixture.Call<OtpViaHubResponse>("CPRequestOtpViaHub", payload: new CPRequestOtpViaHubDto { UserID = HubFixture.Alice, Method = (int)OtpMethod.Email });
            Assert.True(otp.Succeeded, otp.ErrorMessage);
            Assert.Null(otp.Data.Otp);
        }

        [Fact]
        public void HubDownSyncFailsIsLoggedAndPipeStillServes()
        {
            // The service's log file sits under the common application data folder.
            var log = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "GateKeeper", "gkservice.txt");
            // A unique mark is written first, so only log lines after it are searched and older
            // hub-down errors cannot satisfy the test.
            var mark = "hub-down " + Guid.NewGuid();
            LogHelper.Info(mark);
            _fixture.Hub.Stop();
            try
            {
                // Masking with ServerError checks only that flag. A result with ServerError and
                // other bits also set still passes, while one without ServerError fails.
                Assert.Equal((long)SyncCodes.ServerError, HubFixture.Step("SyncComputer") & (long)SyncCodes.ServerError);
                // With the hub down, the named pipe must still answer a ping and a status call.
                Assert.True(GateKeeper.Transport.NamedPipeClient.Ping().Result.Succeeded);
                Assert.True(ServiceFixture.Call<ClientStatus>("GetClientStatus").Succeeded);
            }
            finally
            {
                // The hub is restarted in finally so later tests in the collection find it
                // running.
                _fixture.Hub.Start();
            }

            // FileShare.ReadWrite lets the log be opened while it is still open for writing
            // elsewhere.
            using (var reader = new StreamReader(new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                var text = reader.ReadToEnd();
                // The text is cut at the last mark and split into lines. Some line after the mark
                // must be an error entry from GetComputerById.
                Assert.Contains(text.Substring(text.LastIndexOf(mark)).Split('\n'), x => x.Contains("[ERR]") && x.Contains("GetComputerById: "));
            }
        }
    }
}
