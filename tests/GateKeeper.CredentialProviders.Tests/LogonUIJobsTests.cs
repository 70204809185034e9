/*
 * Runs each credential provider through the LogonUI stub, which takes scripted commands (wait,
 * set, click, submit, result, sleep, show), shows pages as text, and lets the tests assert on that
 * transcript. One test user, with a Bluetooth token, a PIN hash, an encrypted OTP secret and a
 * Windows credential, is added to the shared store once; the static field and a lock on the type
 * make that happen only on the first construction. Most tests first put the service into a known
 * connection state through ServiceFixture.Call, and ConnectAt lets a script connect the user
 * partway through. Each transcript is copied to the test output so a failing script can be read
 * afterwards.
 */
using System;
using System.IO;
using System.Linq;
using CredProvider.NET.Interop2;
using GateKeeper.Common;
using GateKeeper.Common.LocalServerDto;
using GateKeeper.Core;
using GateKeeper.Cryptography;
using GateKeeper.DBSecure.Models;
using GateKeeper.Service.Tests;
using Xunit;
using Xunit.Abstractions;

namespace GateKeeper.CredentialProviders.Tests
{
    /// <summary>
    /// Each job as the logon host runs it: stubs/LogonUI drives the provider in process against
    /// the running service (ServiceFixture) and reads the pages it shows. Under Mono the packing
    /// calls into Windows (credui.dll, the Kerberos helper DLL) fail, and the provider says so.
    /// </summary>
    [Collection("service")]
    public class LogonUIJobsTests
    {
        /// <summary>
        /// Stored only as a hash on the token; the tests type it into the PIN field.
        /// </summary>
        private const string Pin = "1357";
        /// <summary>
        /// Stored encrypted as the user's secret and also used here to compute the current TOTP
        /// code, so the test and the service derive the same code.
        /// </summary>
        private const string OtpSecret = "JBMRJ6EKCWZR0FQOGWITP2VPTILP1DCI";
        private static GKUser _alice;
        private readonly ITestOutputHelper _output;

        public LogonUIJobsTests(ServiceFixture service, ITestOutputHelper output)
        {
            _output = output;
            // The Windows session check behind RequirePassword (wtsapi32) is not here: no password is asked.
            Manager.Instance.CurrentSettings.RequirePassword = RequirePassword.Never;
            // The null check under the type lock adds the user only once across all instances; the
            // static field keeps it for later tests.
            lock (typeof(LogonUIJobsTests))
            {
                if (_alice == null)
                {
                    _alice = new GKUser { Name = "Alice", Email = "alice@example.com", RecoveryHash = CommonUtilities.ComputeHash("Alice-recovery"), Secret = CryptoService.Encrypt(OtpSecret) };
                    // An expiry of DateTime.MaxValue keeps the PIN valid for the whole run.
                    _alice.Devices.Add(new GKDevice { Type = DeviceType.BluetoothToken, DeviceID = ServiceFixture.Chain, PINHash = CommonUtilities.ComputeHash(Pin), PINExpireTime = DateTime.MaxValue });
                    _alice.Credentials.Add(new GKCredential { Type = CredentialType.Windows, Domain = ".", Username = "alice", Password = CryptoService.Encrypt("Alice-pw") });
                    // Result blocks on the asynchronous add; a false result stops the class from
                    // running with a missing user.
                    Assert.True(Manager.Instance.DBAccessSecure.AddUserAsync(_alice).Result);
                }
            }
        }

        /// <summary>
        /// Joins the commands with newlines so the host reads one command per line.
        /// </summary>
        private string Run(ICredentialProvider provider, _CREDENTIAL_PROVIDER_USAGE_SCENARIO scenario, params string[] commands)
            => Run(provider, scenario, new StringReader(string.Join("\n", commands)));

        private string Run(ICredentialProvider provider, _CREDENTIAL_PROVIDER_USAGE_SCENARIO scenario, TextReader commands)
        {
            var output = new StringWriter();
            // The synchronized wrapper makes writes to the shared StringWriter thread-safe.
            bool ok = new Stubs.LogonUI.LogonUI(provider, TextWriter.Synchronized(output)).Run(scenario, commands);
            _output.WriteLine(output.ToString());
            // Asserted only after the transcript is logged, so a failed command still leaves its
            // output in the test log.
            Assert.True(ok, "a command failed");
            return output.ToString();
        }

        private static void ConnectAlice(bool otp = false)
        {
            // Disconnecting first makes each connect start from no current user.
            ServiceFixture.Call<object>("CPDisconnectUser");
            // The OTP path sends the user's id as a string together with the code for the current
            // time step, computed from the same secret the store holds.
            var connected = otp
                ? ServiceFixture.Call<object>("ConnectUserWithOTP", new { id = _alice.ID.ToString(), code = new OtpNet.Totp(OtpNet.Base32Encoding.ToBytes(OtpSecret)).ComputeTotp() })
                : ServiceFixture.Call<object>("ConnectUser", new { PIN = Pin });
            Assert.True(connected.Succeeded, connected.ErrorMessage);
            // Confirms on the manager itself that the connected user is the test user.
            Assert.Equal(_alice.ID, Manager.Instance.CurrentUser.UserID);
        }

        [Fact]
        public void CredUI_BluetoothPin_FindsTheCredentialAndPacksIt()
        {
            ConnectAlice();
            // Waits for the PIN field to appear, fills it in and submits.
            string shown = Run(new CredentialProviderCredUI.Windows.GKCP(), _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CREDUI,
                "wait GATEKEEPER PIN", "set GATEKEEPER PIN=" + Pin, "submit");
            // Once connected, the page's small text control shows the user's name.
            Assert.Contains("[2] SMALL_TEXT \"SmallTextControl\" = \"Alice\"", shown);
            Assert.Contains("ResponseCode=LoginAllowed", shown);
            // Packing needs credui.dll, which is absent here; the provider reports the
            // DllNotFoundException in the transcript, and the test pins that text.
            Assert.Contains("Exception in GetSerialization: System.DllNotFoundException: credui.dll", shown);
        }

        [Fact]
        public void CredUI_UpdatePage_ARejectedPasswordIsNotStored()
        {
            ConnectAlice();
            // After the PIN, the host reports status C000006D as the logon result; the page then
            // asks for the Windows password, and the second submit gets the same status.
            string shown = Run(new CredentialProviderCredUI.Windows.GKCP(), _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CREDUI,
                "wait GATEKEEPER PIN", "set GATEKEEPER PIN=" + Pin, "submit", "result C000006D",
                "wait WINDOWS PASSWORD", "set WINDOWS PASSWORD=Wrong-pw", "submit", "result C000006D");
            // Windows refused the new password: the page keeps it from the service.
            Assert.Contains("PasswordChangeRequired::CredentialChanged::True", shown);
            // With no "Updating credential" line, the rejected password never reached the service.
            Assert.DoesNotContain("Updating credential", shown);
        }

        /// <summary>
        /// The host reads the script; the comment line "# connect" connects alice there.
        /// </summary>
        private sealed class ConnectAt : StringReader
        {
            /// <summary>
            /// Joins the commands the same way as Run, so a ConnectAt script reads like a plain
            /// one.
            /// </summary>
            public ConnectAt(params string[] commands) : base(string.Join("\n", commands)) { }

            public override string ReadLine()
            {
                // The connect runs synchronously before the host receives the marker line, so
                // every later command sees a connected user; the line itself is passed on
                // unchanged.
                string line = base.ReadLine();
                if (line == "# connect")
                    ConnectAlice();
                return line;
            }
        }

        [Fact]
        public void CredUI_Otp_ShowsTheConnectedUser()
        {
            // Connects through the OTP path, so the page shown is the OTP one.
            ConnectAlice(otp: true);
            // The provider keeps the last status in static fields: it starts from no service, so the first poll chooses the page.
            string shown = Run(new CredentialProvider.Windows.GKCP { ServiceState = GateKeeperServiceState.NotRunning }, _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CREDUI, "wait OTP CODE");
            Assert.Contains("SMALL_TEXT \"SmallTextControl\" = \"Alice\"", shown);
        }

        [Fact]
        public void CredUI_UserNotConnected_LeftForTheSignInOptions_StaysThereWhenTheUserConnects()
        {
            // Starts from no connected user so the not-connected page appears first.
            ServiceFixture.Call<object>("CPDisconnectUser");
            // The script moves to the sign-in options, connects the user there, sleeps 1500 ms so
            // the provider's status poll can react, then prints the current page.
            string shown = Run(new CredentialProviderCredUI.Windows.GKCP { ServiceState = GateKeeperServiceState.NotRunning }, _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CREDUI,
                new ConnectAt("wait GATEKEEPER USER IS NOT CONNECTED", "click Sign-in options", "wait CHOOSE LOGIN OPTION", "# connect", "sleep 1500", "show"));
            // The options page stays up even after the user connects; the provider does not jump
            // back to its own login page.
            Assert.Contains("page LoginOptionsPage", shown);
            Assert.DoesNotContain("page GateKeeperLoginPage", shown);
        }

        [Fact]
        public void Unlock_Pin_PacksForUnlock_AndTheLogonResultConnectsTheUser()
        {
            // Starts disconnected; the result 0 that the host reports after submit is what leads
            // to the user being connected.
            ServiceFixture.Call<object>("CPDisconnectUser");
            string shown = Run(new CredentialProvider.Windows.GKCP(), _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_UNLOCK_WORKSTATION,
                "wait GATEKEEPER PIN", "set GATEKEEPER PIN=" + Pin, "submit", "result 0");
            // Packing for unlock needs the Kerberos helper DLL, so serialization fails with E_FAIL
            // and a "Failed to pack credentials" status.
            Assert.Contains("Kerberos helper DLL not found", shown);
            Assert.Contains("GetSerialization = 0x80004005: CPGSR_RETURN_CREDENTIAL_FINISHED, 0 bytes for package 0, status CPSI_ERROR \"Failed to pack credentials\"", shown);
            // Waits up to 5 s for the logon result to connect the test user.
            ServiceFixture.Wait(() => Manager.Instance.CurrentUser?.UserID == _alice.ID, 5000);
        }

        [Fact]
        public void Unlock_WrongPins_ShowTheAccessLockedPage()
        {
            // A threshold of 2 means the two wrong PINs, 1111 and 2222, are enough to lock access.
            Assert.True(ServiceFixture.Call<object>("SetUserSetting", null, new SetUserSettingDto { Name = "AccessLockThreshold", Value = "2" }).Succeeded);
            try
            {
                // After the second wrong PIN the script waits for the locked page.
                string shown = Run(new CredentialProvider.Windows.GKCP(), _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_UNLOCK_WORKSTATION,
                    "wait GATEKEEPER PIN", "set GATEKEEPER PIN=1111", "submit", "set GATEKEEPER PIN=2222", "submit", "wait COMPUTER ACCESS IS LOCKED");
                Assert.Contains("status CPSI_ERROR \"Invalid PIN or device not found\"", shown);
                Assert.Contains("page AccessLockedPage", shown);
            }
            finally
            {
                // Clears the failed attempts and resets the threshold in finally, so later tests
                // are not locked out.
                ServiceFixture.Call<object>("CPClearFailedLoginAttempts");
                ServiceFixture.Call<object>("SetUserSetting", null, new SetUserSettingDto { Name = "AccessLockThreshold", Value = "0" });
            }
        }

        [Fact]
        public void Unlock_RecoveryCode_OpensTheWindowsLogin()
        {
            // The first recovery code is wrong and is rejected; the correct one then opens the
            // Windows login page.
            string shown = Run(new CredentialProvider.Windows.GKCP(), _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_UNLOCK_WORKSTATION,
                "wait GATEKEEPER PIN", "click Sign-in options", "click Recovery Code Login", "set RECOVERY CODE=Mallory-recovery", "submit",
                "set RECOVERY CODE=Alice-recovery", "submit", "wait WINDOWS LOGIN");
            Assert.Contains("status CPSI_ERROR \"Recovery code is incorrect\"", shown);
            Assert.Contains("page WindowsLoginPage", shown);
        }

        [Fact]
        public void Remote_Otp_FindsTheConnectedUsersCredential()
        {
            ConnectAlice(otp: true);
            // Kept in a variable so the credential it chose can be inspected after the run.
            var provider = new CredentialProvider.Remote.GKCP();
            // Computed just before the script, so it falls in the same time step the service
            // checks.
            string code = new OtpNet.Totp(OtpNet.Base32Encoding.ToBytes(OtpSecret)).ComputeTotp();
            string shown = Run(provider, _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_LOGON,
                "wait OTP CODE", "set OTP CODE=000000", "submit", "set OTP CODE=" + code, "submit");
            Assert.Contains("status CPSI_ERROR \"Invalid OTP Code\"", shown);
            // The credential is found; packing it (CredPackAuthenticationBuffer, credui.dll) fails here.
            Assert.Equal("alice", provider.ChosenCredential?.Credential.UserName);
            // The chosen credential is the user's, but serialization ends with E_NOTIMPL and no
            // credential is returned.
            Assert.Contains("GetSerialization = 0x80004001: CPGSR_NO_CREDENTIAL_NOT_FINISHED", shown);
        }
    }
}
