using System;
using System.Linq;
using GateKeeper.Common;
using GateKeeper.Common.LocalServerDto;
using GateKeeper.Core;
using Xunit;

namespace GateKeeper.Service.Tests
{
    /// <summary>
    /// The calls the logon screen's credential provider makes over the pipe.
    /// </summary>
    [Collection("service")]
    public class CredentialProviderTests
    {
        /// <summary>
        /// Taking the fixture makes the collection's service start. Nothing else is needed.
        /// </summary>
        public CredentialProviderTests(ServiceFixture service)
        {
        }

        private static Result<CPFindCredentialsResponse> FindCredentials(string pin) =>
            ServiceFixture.Call<CPFindCredentialsResponse>("CPFindCredentialsBluetooth", new { sessionId = -1 }, new CPBluetoothLoginDto { Pin = pin });

        [Fact]
        public void StatusPingAndRecoveryCode()
        {
            Users.Connect();
            var status = ServiceFixture.Call<CPClientStatus>("CPGetStatus").Data;
            Assert.Equal((true, "Alice", 1, false), (status.UserConnected, status.UserName, status.GKBLE, status.AccessLockState));
            Assert.NotEqual(ServerStatus.Connected, status.ServerStatus);

            var ping = ServiceFixture.Call<CPUpdateResponse>("CPPing", new { CredUI = false, sessionId = -1 });
            Assert.Equal((true, null), (ping.Data.Success, ping.Data.Message));
            var settings = Manager.Instance.CurrentSettings;
            var expiry = settings.LicenseExpiration;
            try
            {
                settings.LicenseExpiration = DateTime.Now.AddDays(-1);
                Assert.StartsWith("License expired on ", ServiceFixture.Call<CPUpdateResponse>("CPPing").Data.Message);
            }
            finally
            {
                settings.LicenseExpiration = expiry;
            }

            var code = new CPAdminOrRecoveryCodeAccessDto { Password = "Alice-recovery" };
            Assert.True(ServiceFixture.Call<CPUpdateResponse>("CPValidateRecoveryCode", null, code).Data.Success);
            code.Password = "Mallory-recovery";
            // Another user's recovery code is refused with 400.
            Users.AssertRefused(Users.Call("CPValidateRecoveryCode", null, code), 400, "Not a valid recovery code");
        }

        [Fact]
        public void BluetoothLogin_GivesTheCredentialForTheRightPin_WrongPinsLockAccess()
        {
            // Evaluated only for what the getter does. The value is discarded.
            _ = Users.Alice;
            var found = FindCredentials(Users.Pin).Data;
            var credential = found.Credentials.Single();
            Assert.Equal(("Alice", "alice", "Alice-pw", false), (credential.DisplayName, credential.Credential.UserName, credential.Credential.Password, credential.RequirePassword));
            Assert.Equal(LoginResponseCode.InvalidPIN, FindCredentials("1111").Data.ResponseCode);

            // At login the password is asked for a user with no session; Mono has no sessions to ask.
            Assert.True(Users.Call("SetUserSetting", null, new SetUserSettingDto { Name = "RequirePassword", Value = ((int)RequirePassword.AtLogin).ToString() }).Succeeded);
            try
            {
                Assert.True(FindCredentials(Users.Pin).Data.Credentials.Single().RequirePassword);
            }
            finally
            {
                // Reset in finally so later tests get the credential without a password prompt.
                Users.Call("SetUserSetting", null, new SetUserSettingDto { Name = "RequirePassword", Value = "0" });
            }

            // After the allowed tries the computer refuses every PIN, the right one too, until the lock is cleared.
            Assert.True(Users.Call("SetUserSetting", null, new SetUserSettingDto { Name = "AccessLockThreshold", Value = "2" }).Succeeded);
            try
            {
                Assert.Equal(LoginResponseCode.InvalidPIN, FindCredentials("1111").Data.ResponseCode);
                Assert.Equal((false, 1), (Manager.Instance.CurrentSettings.AccessLockState, Manager.Instance.CurrentSettings.AccessLockCountsLeft));
                Assert.Equal(LoginResponseCode.InvalidPIN, FindCredentials("2222").Data.ResponseCode);
                var status = ServiceFixture.Call<CPClientStatus>("CPGetStatus").Data;
                Assert.Equal((true, 0), (status.AccessLockState, status.AccessLockCountsLeft));
                Assert.Equal(LoginResponseCode.LockComputerDisabled, FindCredentials(Users.Pin).Data.ResponseCode);
            }
            finally
            {
                // Attempts are cleared before the threshold is reset, and the lock state is
                // checked after.
                Assert.True(Users.Call("CPClearFailedLoginAttempts").Succeeded);
                Users.Call("SetUserSetting", null, new SetUserSettingDto { Name = "AccessLockThreshold", Value = "0" });
            }
            Assert.False(Manager.Instance.CurrentSettings.AccessLockState);
            Assert.Single(FindCredentials(Users.Pin).Data.Credentials);
        }
    }
}
