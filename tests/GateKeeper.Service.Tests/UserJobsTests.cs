using System;
using System.Collections.Generic;
using System.Linq;
using GateKeeper.Common;
using GateKeeper.Common.LocalServerDto;
using GateKeeper.Core;
using GateKeeper.Cryptography;
using GateKeeper.DBSecure.Models;
using Xunit;

namespace GateKeeper.Service.Tests
{
    /// <summary>
    /// Users already in the store (the hub would register them; here they are seeded). Alice holds the
    /// stand-in token as a Bluetooth token with a PIN and one Windows credential.
    /// </summary>
    internal static class Users
    {
        public const string Pin = "2468";
        private static GKUser _alice;

        public static GKUser Alice
        {
            // Seeded once per run on first use; the lock keeps two tests from adding Alice twice.
            get { lock (typeof(Users)) return _alice ?? (_alice = Seed("Alice", ServiceFixture.Chain, DeviceType.BluetoothToken, Pin)); }
        }

        public static GKUser Seed(string name, string token, DeviceType type, string pin)
        {
            var user = new GKUser { Name = name, Email = name.ToLower() + "@example.com", RecoveryHash = CommonUtilities.ComputeHash(name + "-recovery") };
            // A PINExpireTime of DateTime.MaxValue keeps the PIN from expiring during the run.
            user.Devices.Add(new GKDevice { Type = type, DeviceID = token, PINHash = CommonUtilities.ComputeHash(pin), PINExpireTime = DateTime.MaxValue });
            // Stored encrypted; the tests expect decryption to give back the name plus "-pw", as
            // Alice-pw.
            user.Credentials.Add(new GKCredential { Type = CredentialType.Windows, Domain = ".", Username = name.ToLower(), Password = CryptoService.Encrypt(name + "-pw") });
            // A false result from the store fails the test at once, before the user is cached.
            Assert.True(Manager.Instance.DBAccessSecure.AddUserAsync(user).Result);
            return user;
        }

        /// <summary>
        /// Connects Alice with her PIN as the client does, unless she is connected; waits for her credentials.
        /// </summary>
        public static ConnectedUser Connect()
        {
            // Tests share one service, so an earlier test may have connected Alice or disconnected
            // her; the PIN connect is sent only when she is not the current user.
            if (Manager.Instance.CurrentUser?.UserID != Alice.ID)
                Assert.True(Call("ConnectUser", new { PIN = Pin }).Succeeded);
            // ConnectUser can succeed before the user's credentials are loaded, so this waits up
            // to 5 seconds for them.
            ServiceFixture.Wait(() => Manager.Instance.CurrentUser?.Credentials != null, 5000);
            return Manager.Instance.CurrentUser;
        }

        public static Result<object> Call(string method, object query = null, object payload = null) => ServiceFixture.Call<object>(method, query, payload);

        /// <summary>
        /// Status and message are compared as one pair so a failure shows both.
        /// </summary>
        public static void AssertRefused(Result<object> result, int status, string message)
        {
            Assert.False(result.Succeeded);
            Assert.Equal((status, message), ((int)result.StatusCode, result.ErrorMessage));
        }
    }

    [Collection("service")]
    public class UserJobsTests
    {
        public UserJobsTests(ServiceFixture service)
        {
        }

        [Fact]
        public void PinConnectsTheUserWhoseTokenIsNear_ThenUserJobsUntilDisconnect()
        {
            // The result is ignored: this only makes sure no user is connected, whatever an
            // earlier test left.
            Users.Call("CPDisconnectUser");
            Users.AssertRefused(Users.Call("VerifyPin", new { PIN = Users.Pin }), 404, "No user connected");
            // A wrong PIN matches no user, so the connect is refused with 404.
            Users.AssertRefused(Users.Call("ConnectUser", new { PIN = "0000" }), 404, "No credentials matched");

            Users.Connect();
            var user = ServiceFixture.Call<ConnectedUser>("GetUser");
            Assert.Equal(("Alice", ServiceFixture.Chain, DeviceType.BluetoothToken), (user.Data.UserName, user.Data.DeviceIdentifier, user.Data.DeviceType));

            Assert.Equal(Manager.Instance.CurrentUser.Token.ToString(), ServiceFixture.Call<UserToken>("VerifyPin", new { PIN = Users.Pin }).Data.Token);
            // A wrong PIN for the connected user is refused with 400, not 404.
            Users.AssertRefused(Users.Call("VerifyPin", new { PIN = "1111" }), 400, "Incorrect PIN or OTP Code");

            // Both changes are saved on the hub first: with none, nothing changes here.
            var update = new UpdateUserDto { UserID = Users.Alice.ID, Name = "Alice B", Email = "alice.b@example.com" };
            Users.AssertRefused(Users.Call("UpdateUser", null, update), 503, "Hub not connected");
            Users.AssertRefused(Users.Call("GetRecoveryCode", new { PIN = Users.Pin }), 503, "Unable to save recovery code to server");
            // The PIN is checked before the hub is tried: a wrong one gets 401, where the right
            // one got 503.
            Users.AssertRefused(Users.Call("GetRecoveryCode", new { PIN = "1111" }), 401, "Invalid PIN or OTP Code");
            // Read straight from the store to show the refused calls left the name and recovery
            // hash as seeded.
            var stored = Manager.Instance.DBAccessSecure.GetUserAsync(x => x.ID == Users.Alice.ID).Result;
            Assert.Equal("Alice", stored.Name);
            Assert.Equal(Users.Alice.RecoveryHash, stored.RecoveryHash);

            Assert.True(Users.Call("CPDisconnectUser").Succeeded);
            Assert.Null(Manager.Instance.CurrentUser);
            Users.AssertRefused(Users.Call("GetUser"), 401, "User not connected");
        }

        [Fact]
        public void Vault_ListsAndDecryptsTheConnectedUsersCredentials_ChangesWaitForTheHub()
        {
            // Makes sure no user is connected, whatever an earlier test left.
            Users.Call("CPDisconnectUser");
            Users.AssertRefused(Users.Call("GetCredentials"), 401, "User not connected");

            Users.Connect();
            var credential = ServiceFixture.Call<List<Credential>>("GetCredentials").Data.Single();
            Assert.Equal(("alice", "."), (credential.Username, credential.Domain));
            Assert.Equal("Alice-pw", ServiceFixture.Call<Credential>("DecryptCredential", new { ID = credential.ID }).Data.Password);
            // A random ID matches none of the user's credentials.
            Users.AssertRefused(Users.Call("DecryptCredential", new { ID = Guid.NewGuid() }), 404, "Credential not found");

            var created = new UpdateCredentialDto { Type = CredentialType.Web, Username = "alice@web", Domain = "web.example", Password = "s3cret" };
            Users.AssertRefused(Users.Call("CreateCredential", null, created), 503, "Unable to create credential on server");
            var changed = new UpdateCredentialDto { ID = credential.ID, Type = CredentialType.Windows, Username = "alice", Domain = ".", Password = "new-pw" };
            Users.AssertRefused(Users.Call("UpdateCredential", null, changed), 503, "Unable to update on server");
            Users.AssertRefused(Users.Call("DeleteCredential", new { ID = credential.ID }), 503, "Unable to delete from server");
            // The refused update and delete left the stored password as it was.
            Assert.Equal("Alice-pw", ServiceFixture.Call<Credential>("DecryptCredential", new { ID = credential.ID }).Data.Password);
        }

        [Fact]
        public void DevicesAndSettings_OfTheConnectedUser()
        {
            Users.Connect();
            var device = ServiceFixture.Call<List<Device>>("GetDevices").Data.Single();
            Assert.Equal(ServiceFixture.Chain, device.DeviceID);

            var token = new CreateDeviceDto { DeviceID = "C0:FF:EE:00:00:09", SerialNumber = "GK-0009", Type = (int)DeviceType.BluetoothToken, Pin = "9753" };
            Users.AssertRefused(Users.Call("CreateDevice", null, token), 503, "Failed to register device on server");
            Users.AssertRefused(Users.Call("UpdateDevice", new { ID = device.ID, PIN = "8642" }), 503, "Failed to update device on server");
            // The same-PIN check comes before the hub is tried, so it gets 400 even with no hub.
            Users.AssertRefused(Users.Call("UpdateDevice", new { ID = device.ID, PIN = Users.Pin }), 400, "Your new PIN must be different than your current PIN");
            Users.AssertRefused(Users.Call("DeleteDevice", new { ID = device.ID }), 503, "Failed to remove device from server");
            // The refused create and delete leave exactly one device.
            Assert.Single(ServiceFixture.Call<List<Device>>("GetDevices").Data);

            // Settings change with no hub connected, unlike the calls above.
            Assert.True(Users.Call("SetUserSetting", null, new SetUserSettingDto { Name = "InactivityLockTimeout", Value = "90" }).Succeeded);
            Assert.Equal(90, ServiceFixture.Call<Settings>("GetUserSettings").Data.InactivityLockTimeout);
            // An unknown setting name is refused with 404.
            Users.AssertRefused(Users.Call("SetUserSetting", null, new SetUserSettingDto { Name = "NoSuchSetting", Value = "1" }), 404, "Failed to set setting");
        }

        [Fact]
        public void SwitchUser_ConnectsTheNearbyUserWhoHoldsTheSameCredential()
        {
            // Carol's token is near and she holds Alice's Windows credential, as a shared kiosk account.
            var carol = new GKUser { Name = "Carol", Email = "carol@example.com" };
            // A DeviceID other than Chain, so SetRssi adds a second line to the token file.
            carol.Devices.Add(new GKDevice { Type = DeviceType.GateKeeper, DeviceID = "C0:FF:EE:00:00:03", PINHash = CommonUtilities.ComputeHash("3579"), PINExpireTime = DateTime.MaxValue });
            // The same encrypted password as Alice's, so both hold the same Windows credential.
            carol.Credentials.Add(new GKCredential { Type = CredentialType.Windows, Domain = ".", Username = "alice", Password = Users.Alice.Credentials[0].Password });
            Assert.True(Manager.Instance.DBAccessSecure.AddUserAsync(carol).Result);
            ServiceFixture.SetRssi(carol.Devices[0].DeviceID, -45);

            Users.Connect();
            // Data is null while the call fails, which counts as not found yet; finding Carol from
            // her token's signal may take up to 20 seconds.
            ServiceFixture.Wait(() => ServiceFixture.Call<List<NearbyUser>>("NearbyUsers").Data?.Any(u => u.ID == carol.ID) == true, 20000);
            Assert.True(Users.Call("SwitchUser", new { UserID = carol.ID }).Succeeded);
            // The switch must move the session to Carol and her own device, not keep Alice's.
            Assert.Equal((carol.ID, carol.Devices[0].ID), (Manager.Instance.CurrentUser.UserID, Manager.Instance.CurrentUser.DeviceID));
        }

        [Fact]
        public void NearbyDevices_WaitsForTheHub()
        {
            // The registration list marks each token as registered or not from the hub's answer.
            Users.AssertRefused(Users.Call("NearbyDevices", new { DegreesFromNorth = 5 }), 503, "Hub not connected");
        }
    }
}
