using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using GateKeeper.Common;
using GateKeeper.DBSecure.Models;
using LiteDB;
using Xunit;

namespace GateKeeper.DBSecure.Tests
{
    /// <summary>
    /// The store always opens %CommonAppData%/GateKeeper/Secure/gkdb.db (/usr/share under Mono). Each test makes the
    /// folder, as the installer would (LiteDB makes no folder), starts from no file, and closes the store at the end.
    /// </summary>
    public class DBAccessSecureTests : IDisposable
    {
        /// <summary>
        /// The store is encrypted with this password; WrongPassword_IsRefused relies on any other
        /// password failing.
        /// </summary>
        private const string Password = "s3cret";
        private static readonly string Folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "GateKeeper", "Secure");

        private DBAccessSecure db;

        public DBAccessSecureTests()
        {
            // Does nothing if the folder exists already.
            Directory.CreateDirectory(Folder);
            DeleteFiles();
        }

        public void Dispose()
        {
            // Closes the store, then removes the files so the next test starts from none.
            db?.CloseConnection();
            DeleteFiles();
        }

        private static void DeleteFiles()
        {
            // The pattern takes gkdb.db and any other .db file whose name starts with gkdb.
            foreach (var file in Directory.GetFiles(Folder, "gkdb*.db"))
                File.Delete(file);
        }

        /// <summary>
        /// Any bytes do here: the store compares the hashes exactly as given.
        /// </summary>
        private static readonly byte[] PinHash = { 1, 2, 3, 4 };
        private static readonly byte[] RecoveryHash = { 9, 8, 7 };

        private async Task<GKUser> AddAliceAsync()
        {
            var user = new GKUser { Name = "Alice", Email = "alice@example.com", RecoveryHash = RecoveryHash };
            user.Devices.Add(new GKDevice { Type = DeviceType.GKChain, DeviceID = "AA:BB:CC", PINHash = PinHash });
            user.Credentials.Add(new GKCredential { Type = CredentialType.Domain, Domain = "corp", Username = "alice" });
            Assert.True(await db.AddUserAsync(user));
            return user;
        }

        [Fact]
        public async Task NewDatabase_IsSeededOnce()
        {
            db = new DBAccessSecure(Password);
            Assert.True(File.Exists(Path.Combine(Folder, "gkdb.db")));
            // A new file is seeded with one settings row (port 3015) and 26 app filters.
            Assert.Equal(3015, (await db.SingleAsync<GKSettings>()).ServerPort);
            Assert.Equal(26, await db.CountAsync<GKAppFilter>());

            db.CloseConnection();
            // Reopening an existing file must not seed again: the counts stay at 1 and 26.
            db = new DBAccessSecure(Password);
            Assert.Equal(1, await db.CountAsync<GKSettings>());
            Assert.Equal(26, await db.CountAsync<GKAppFilter>());
        }

        [Fact]
        public async Task AddedUser_IsFoundByIdDeviceAndRecoveryCode()
        {
            db = new DBAccessSecure(Password);
            var user = await AddAliceAsync();

            var byId = await db.GetUserAsync(x => x.ID == user.ID, includeCredentials: true, includeDevices: true);
            Assert.Equal("alice", byId.Credentials.Single().Username);
            Assert.Equal("AA:BB:CC", byId.Devices.Single().DeviceID);

            var device = await db.GetDeviceAsync(x => x.DeviceID == "AA:BB:CC", includeUser: true);
            Assert.Equal("alice@example.com", device.GKUser.Email);

            Assert.Equal(user.ID, (await db.GetUserWithRecoveryCodeAsync(new byte[] { 9, 8, 7 })).ID);
            // The lookup matches the whole hash, so the prefix { 9, 8 } finds no one.
            Assert.Null(await db.GetUserWithRecoveryCodeAsync(new byte[] { 9, 8 }));
        }

        [Fact]
        public async Task PINHashCheck_MatchesHashAndDeviceType()
        {
            db = new DBAccessSecure(Password);
            await AddAliceAsync();

            // A match needs both the hash and one of the listed device types.
            Assert.Single(await db.PINHashCheckAsync(new byte[] { 1, 2, 3, 4 }, new List<DeviceType> { DeviceType.GKChain }));
            Assert.Empty(await db.PINHashCheckAsync(new byte[] { 1, 2, 3, 5 }, new List<DeviceType> { DeviceType.GKChain }));
            Assert.Empty(await db.PINHashCheckAsync(PinHash, new List<DeviceType> { DeviceType.Android }));
        }

        [Fact]
        public async Task UpdateUser_AddsChildren_AndRefusesUnknownUser()
        {
            db = new DBAccessSecure(Password);
            var user = await AddAliceAsync();

            user.Name = "Alice B";
            user.Devices.Add(new GKDevice { Type = DeviceType.Android, DeviceID = "DD:EE" });
            Assert.True(await db.UpdateUserAsync(user));
            var stored = await db.GetUserAsync(x => x.ID == user.ID, includeDevices: true);
            Assert.Equal("Alice B", stored.Name);
            Assert.Equal(2, stored.Devices.Count);

            // This user has an ID the store does not hold: the update is refused, and its device
            // is not written either.
            var stranger = new GKUser();
            stranger.Devices.Add(new GKDevice { DeviceID = "FF" });
            Assert.False(await db.UpdateUserAsync(stranger));
            Assert.False(await db.AnyDeviceAsync(x => x.DeviceID == "FF"));
        }

        [Fact]
        public async Task Deletes_RemoveListedRowsAndUserChildren()
        {
            db = new DBAccessSecure(Password);
            var user = await AddAliceAsync();
            // Each call builds a new user with its own ID, so there are two users with equal
            // names.
            var keep = await AddAliceAsync();

            // Only the listed credentials go; the second user's credential remains, leaving 1.
            Assert.True(await db.DeleteCredentialsAsync(user.Credentials));
            Assert.Equal(1, await db.CountCredentialsAsync());

            Assert.True(await db.DeleteUsersAsync(new[] { user.ID }));
            Assert.Equal(1, await db.CountUsersAsync());
            Assert.False(await db.AnyDeviceAsync(x => x.UserID == user.ID));
            Assert.True(await db.AnyCredentialAsync(x => x.UserID == keep.ID));
        }

        [Fact]
        public async Task Resets_MarkUsersUnsynced_ThenEmptyAndReseed()
        {
            db = new DBAccessSecure(Password);
            await AddAliceAsync();
            // The filters are emptied first so the reseed after ResetDatabase shows as 26 again.
            await db.DeleteAllAsync<GKAppFilter>();

            Assert.True(await db.ResetUsersAsync());
            // The reset keeps the users and marks them unsynced with Serial -1.
            Assert.Equal(-1, (await db.GetUserAsync()).Serial);

            Assert.True(await db.ResetDatabase());
            Assert.Equal(0, await db.CountUsersAsync());
            Assert.Equal(0, await db.CountDevicesAsync());
            Assert.Equal(26, await db.CountAsync<GKAppFilter>());
        }

        [Fact]
        public void WrongPassword_IsRefused()
        {
            db = new DBAccessSecure(Password);
            db.CloseConnection();
            // Set to null so Dispose does not close the store a second time.
            db = null;

            Assert.Throws<LiteException>(() => new DBAccessSecure("wrong"));
        }
    }
}
