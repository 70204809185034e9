using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using GateKeeper.Registry;
using Microsoft.Win32;
using Xunit;

namespace GateKeeper.Registry.Tests
{
    public class RegistryAccessTests
    {
        private const string CONFIG_PATH = @"SOFTWARE\QualaTro\GateKeeper Client\Config";

        static RegistryAccessTests()
        {
            // Mono keeps HKLM in files; point it at a scratch folder before the first registry use.
            var path = Path.Combine(Path.GetTempPath(), "gk-registry-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", path);
        }

        public RegistryAccessTests()
        {
            using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
            {
                // Every test starts without the Config key. false means no error is raised if the
                // key is absent.
                hklm.DeleteSubKeyTree(CONFIG_PATH, false);
            }
        }

        private static RegistryKey Config()
        {
            using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
            {
                // Opens the key, or creates it, for writing; the caller disposes it.
                return hklm.CreateSubKey(CONFIG_PATH);
            }
        }

        private static object Raw(string name)
        {
            using (var key = Config())
            {
                return key.GetValue(name);
            }
        }

        private static void Seed(string name, object value, RegistryValueKind kind)
        {
            using (var key = Config())
            {
                key.SetValue(name, value, kind);
            }
        }

        [Fact]
        public void ComputerAndTenantIdAreWrittenAndReadBack()
        {
            Guid computer = Guid.NewGuid(), tenant = Guid.NewGuid();
            Assert.True(RegistryAccess.WriteComputerID(computer, tenant));
            Assert.Equal(computer, RegistryAccess.ReadComputerID());
            Assert.Equal(tenant, RegistryAccess.ReadTenantID());
        }

        [Fact]
        public void MissingOrMalformedComputerIdReadsAsEmpty()
        {
            Assert.Equal(Guid.Empty, RegistryAccess.ReadComputerID());
            Seed("ComputerId", "not-a-guid", RegistryValueKind.String);
            Assert.Equal(Guid.Empty, RegistryAccess.ReadComputerID());
        }

        [Fact]
        public void ServerSecretIsStoredEncryptedAndReadBack()
        {
            Assert.True(RegistryAccess.WriteServerSecret("hub-secret-1"));

            var stored = Assert.IsType<byte[]>(Raw("ServerSecret"));
            // Past its first 16 bytes, the stored value must differ from the plain UTF-8 bytes.
            Assert.NotEqual(Encoding.UTF8.GetBytes("hub-secret-1"), stored.Skip(16).ToArray());
            Assert.Equal("hub-secret-1", RegistryAccess.GetServerSecret());
        }

        [Fact]
        public void PlainServerSecretIsReturnedAndMigratedToEncrypted()
        {
            // A string value, as it would be entered by hand.
            Seed("ServerSecret", "typed-in-regedit", RegistryValueKind.String);

            Assert.Equal("typed-in-regedit", RegistryAccess.GetServerSecret());
            // After the read the value is binary: the plain string has been stored again,
            // encrypted.
            Assert.IsType<byte[]>(Raw("ServerSecret"));
            // The encrypted form still reads back the same.
            Assert.Equal("typed-in-regedit", RegistryAccess.GetServerSecret());
        }

        [Fact]
        public void DBPasswordIsWrittenReadAndDeleted()
        {
            var password = new byte[] { 1, 2, 3, 250 };
            Assert.True(RegistryAccess.WriteDBPassword(password));
            Assert.Equal(password, RegistryAccess.ReadDBPassword());
            Assert.True(RegistryAccess.DeleteDBPassword());
            Assert.Null(RegistryAccess.ReadDBPassword());
        }

        [Fact]
        public void TokenSigningKeyIsDecryptedForTheMachineAndAbsentGivesNull()
        {
            Assert.Null(RegistryAccess.GetTokenSigningKey());

            // 16 bytes of entropy from a fixed seed, put in front of the sealed key: entropy
            // first, then the DPAPI output for this machine.
            var entropy = new byte[16];
            new Random(7).NextBytes(entropy);
            var sealedKey = ProtectedData.Protect(Encoding.UTF8.GetBytes("<RSAKeyValue/>"), entropy, DataProtectionScope.LocalMachine);
            Seed("TokenSigningKey", entropy.Concat(sealedKey).ToArray(), RegistryValueKind.Binary);

            Assert.Equal("<RSAKeyValue/>", RegistryAccess.GetTokenSigningKey());
        }

        [Fact]
        public void ServerAddressFallsBackToDefaultUnlessAValidHttpUrlIsStored()
        {
            // Without the Config key WriteServerAddress writes nothing.
            RegistryAccess.WriteServerAddress("https://hub.local", "4443");
            // The default address is used when nothing has been stored.
            Assert.Equal("https://localhost:3015", RegistryAccess.GetServerAddress());

            // Creating the Config key is what lets the next write take effect.
            Config().Dispose();
            RegistryAccess.WriteServerAddress("https://hub.local", "4443");
            // The address and the port are joined with ":".
            Assert.Equal("https://hub.local:4443", RegistryAccess.GetServerAddress());

            Seed("ServerAddress", "ftp://hub.local", RegistryValueKind.String);
            // A non-HTTP scheme falls back to the default.
            Assert.Equal("https://localhost:3015", RegistryAccess.GetServerAddress());
        }

        [Fact]
        public void ServerAddressWrittenAsIpAndPortIsReadBack()
        {
            Config().Dispose();
            RegistryAccess.WriteServerAddress("192.168.1.20", "3015");
            Assert.Equal("https://192.168.1.20:3015", RegistryAccess.GetServerAddress());
        }

        [Fact]
        public void PipeTrustPolicyIsOffOnlyForFalseStringOrZeroDword()
        {
            // With no value stored, the policy is on.
            Assert.True(RegistryAccess.PipeTrustPolicy());
            Seed("PipeTrustPolicy", "FALSE", RegistryValueKind.String);
            Assert.False(RegistryAccess.PipeTrustPolicy());
            Seed("PipeTrustPolicy", 0, RegistryValueKind.DWord);
            Assert.False(RegistryAccess.PipeTrustPolicy());
            Seed("PipeTrustPolicy", "no", RegistryValueKind.String);
            // Any other string, even "no", leaves the policy on.
            Assert.True(RegistryAccess.PipeTrustPolicy());
        }

        [Fact]
        public void ExcludedReadersAreTrimmedAndASingleStringIsIgnored()
        {
            // Blank entries are left out: Mono's registry files read them back as null.
            Seed("ExcludeNFCReaders", new[] { " Windows Hello ", "ACS ACR122 " }, RegistryValueKind.MultiString);
            Assert.Equal(new[] { "Windows Hello", "ACS ACR122" }, RegistryAccess.GetExcludedReaderNamesFromRegistry());

            // A single string in place of a multi-string is ignored and gives an empty list.
            Seed("ExcludeNFCReaders", "ACS ACR122", RegistryValueKind.String);
            Assert.Empty(RegistryAccess.GetExcludedReaderNamesFromRegistry());
        }
    }
}
