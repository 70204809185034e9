using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using GateKeeper.Common;
using GateKeeper.Cryptography;
using GateKeeper.DataService.Windows;
using GateKeeper.DBSecure.Models;
using GateKeeper.RDPLauncher.Windows;
using GateKeeper.RDPLauncherCommon.Windows;
using GateKeeper.Service.Tests;
using Xunit;

namespace GateKeeper.RDP.Tests
{
    /// <summary>
    /// 031's work that runs without WPF, as RDPWindow joins it: the domain credentials from the service started in
    /// this process, and the command lines of the launch.
    /// </summary>
    [Collection("service")]
    public class RDPLauncherTests
    {
        /// <summary>
        /// Must agree with the PIN hash stored on the device below.
        /// </summary>
        private const string Pin = "9753";
        /// <summary>
        /// Static, so that the user is added and connected once for all tests of the class.
        /// </summary>
        private static GKUser _user;

        public RDPLauncherTests(ServiceFixture service)
        {
            lock (typeof(RDPLauncherTests))
                Start(service);
        }

        /// <summary>
        /// A user whose vault holds logins for the domain, a subdomain, its parent, a look-alike domain, a domain that
        /// shares only its first labels, a website of the domain and another domain; connected with the PIN.
        /// </summary>
        private static void Start(ServiceFixture service)
        {
            // Later instances reuse the user already in the vault.
            if (_user != null)
                return;
            var user = new GKUser { Name = "Rita Remote", Email = "rita@localhost" };
            user.Devices.Add(new GKDevice { Type = DeviceType.BluetoothToken, DeviceID = ServiceFixture.Chain, SerialNumber = "GK-0031", PINHash = CommonUtilities.ComputeHash(Pin), PINExpireTime = DateTime.Now.AddYears(1) });
            user.Credentials.Add(new GKCredential { Type = CredentialType.Windows, Username = "rita", Domain = ".", Password = CryptoService.Encrypt("windows-pw") });
            // For the query corp.example.com, only three of these may match: CORP.example.com
            // (case ignored), eu.corp.example.com (a subdomain, of type DomainJoined) and
            // example.com (the parent). xcorp.example.com is not a whole-label match, corp.example
            // shares only the first labels, Web is the wrong type, and other.example is unrelated.
            foreach (var (type, domain) in new[] { (CredentialType.RDP, "CORP.example.com"), (CredentialType.DomainJoined, "eu.corp.example.com"), (CredentialType.RDP, "example.com"),
                (CredentialType.RDP, "xcorp.example.com"), (CredentialType.RDP, "corp.example"), (CredentialType.Web, "corp.example.com"), (CredentialType.RDP, "other.example") })
                user.Credentials.Add(new GKCredential { Type = type, Username = "rita", Domain = domain, Password = CryptoService.Encrypt(domain + "-pw") });
            Assert.True(service.Manager.DBAccessSecure.AddUserAsync(user).Result);
            Result connect = APICalls.ConnectUser(Pin).Result;
            Assert.True(connect.Succeeded, connect.ErrorMessage);
            _user = user;
        }

        [Fact]
        public void DomainCredentialsMatchWholeLabelsEitherWayAndDecrypt()
        {
            // RDPWindow.GetDomainCredentials: the domain from the launch settings, lower-cased.
            var matched = ManageCredentials.FetchDomainCredentials("corp.example.com").Result;
            // Sorted by length because the order of the fetch is not asserted. The lengths are 11,
            // 16 and 19 characters.
            Assert.Equal(new[] { "example.com", "CORP.example.com", "eu.corp.example.com" }, matched.Select(c => c.Domain).OrderBy(d => d.Length));
            // The fetch leaves passwords out; each one is decrypted by ID on its own.
            Assert.All(matched, c => Assert.Null(c.Password));
            Assert.Equal("eu.corp.example.com-pw", ManageCredentials.DecryptDomainCredential(matched.Single(c => c.Domain.StartsWith("eu.")).ID).Result.Password);

            // No match gives an empty list, not null.
            Assert.Empty(ManageCredentials.FetchDomainCredentials("nowhere.test").Result);
        }

        [Fact]
        public void CommandLinesStoreTheCredentialForTheServerThenOpenItThroughTheGatewayOrTheRdpFile()
        {
            // The space and "$" in the password show that it is quoted after /pass:.
            GKRDPProfile.RDPCredential = new Credential { Domain = "CORP", Username = "rita", Password = "p a$s" };
            GKRDPProfile.RDPLaunchSettings = new RDPLaunchSettings { ServerAddress = "rdp.corp.example.com", GatewayHostname = "gw.corp.example.com" };
            Assert.Equal(("/generic:TERMSRV/rdp.corp.example.com /user:CORP\\rita /pass:\"p a$s\"", "/v:rdp.corp.example.com /g:gw.corp.example.com"), ManageCredentials.RDPCommandLines());

            // Without a gateway there is no /g: argument.
            GKRDPProfile.RDPLaunchSettings.GatewayHostname = null;
            Assert.Equal("/v:rdp.corp.example.com", ManageCredentials.RDPCommandLines().Item2);

            // An RDP file takes the place of /v: even while ServerAddress is set, and its path is
            // quoted because it contains spaces.
            GKRDPProfile.RDPLaunchSettings.RdpFileLocation = @"C:\Program Files\GateKeeper\default.rdp";
            Assert.Equal("\"C:\\Program Files\\GateKeeper\\default.rdp\"", ManageCredentials.RDPCommandLines().Item2);
        }
    }

    /// <summary>
    /// 030, which closes the remote desktop client and locks the workstation when the user walks away.
    /// </summary>
    public class RDPCloseTests
    {
        [Fact]
        public void RDPCloseEndsTheRemoteDesktopClientAndLogsWhatItFound()
        {
            string folder = Path.Combine(Path.GetTempPath(), "gk-rdp-close-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            // A process named mstsc that lives for 60 seconds unless it is closed.
            File.Copy("/bin/sleep", Path.Combine(folder, "mstsc"), true);
            string log = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "GateKeeper", "RDPClose-" + Environment.UserName + ".txt");
            long logStart = File.Exists(log) ? new FileInfo(log).Length : 0;

            var info = new ProcessStartInfo("mono", Path.Combine(Path.GetDirectoryName(typeof(RDPCloseTests).Assembly.Location), "GateKeeper.RDPClose.Windows.exe")) { UseShellExecute = false };
            // Lets Mono resolve the program's Windows-style paths.
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (var client = Process.Start(Path.Combine(folder, "mstsc"), "60"))
            using (var program = Process.Start(info))
            {
                Assert.True(program.WaitForExit(30000));
                Assert.Equal(0, program.ExitCode);
                Assert.True(client.WaitForExit(1000));
            }

            Directory.Delete(folder, true);

            string lines;
            using (var file = new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                // Skips what earlier runs wrote to this shared log.
                file.Position = logStart;
                lines = new StreamReader(file).ReadToEnd();
            }

            Assert.Contains("Processes running for mstsc: True", lines);
            Assert.Contains("Closed mstsc #", lines);
            // No workstation to lock under Mono: the call's failure is logged.
            Assert.Contains("[ERR] LockWorkStation:", lines);
        }
    }
}
