using System;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Threading;
using GateKeeper.Common;
using GateKeeper.DRAROTIX;
using GateKeeper.Retail.Service;
using GateKeeper.Stubs.Dongle;
using log4net.Appender;
using Microsoft.Win32;
using Xunit;

namespace GateKeeper.Retail.Tests
{
    /// <summary>
    /// The retail service started as its Main starts it, scanning through the dongle stand-in. Its
    /// contract is called on the object that its WCF host serves (Mono's net.pipe client can't
    /// reach the host: see the README).
    /// </summary>
    public sealed class RetailServiceFixture : IDisposable
    {
        public const string Key = "C0:FF:EE:00:00:21";
        public static readonly string Data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "GateKeeper");
        public readonly string Tokens = Path.Combine(Path.GetTempPath(), "gk-retail-" + Guid.NewGuid().ToString("N") + ".txt");
        public readonly Dongle Dongle;
        public readonly GKService Service;
        public readonly IGKServiceChannel Channel;
        public readonly MemoryAppender Log = new MemoryAppender();

        public RetailServiceFixture()
        {
            // File.Delete does not throw for a missing file. Removing these starts the service
            // with default settings and zero stats.
            File.Delete(Path.Combine(Data, "retail-settings.json"));
            File.Delete(Path.Combine(Data, "retail-stats.json"));
            // The tokens file is written before the Dongle reads it.
            SetKey(-45);
            Dongle = new Dongle(Tokens);
            // Set before the service starts, so it opens the dongle's port.
            Environment.SetEnvironmentVariable("GATEKEEPER_BLE_PORT", Dongle.PortName);

            Service = new GKService();
            // Configured before ManualStart, so startup messages reach the MemoryAppender that
            // tests search.
            log4net.Config.BasicConfigurator.Configure(Log);
            Service.ManualStart(new string[0]);
            Channel = new ServiceChannel(Service);
            Wait(() => Channel.IsDongleConnected);
        }

        /// <summary>
        /// Moves the key: the stand-in reads its tokens file again when it changes.
        /// </summary>
        public void SetKey(int rssi)
        {
            // One line per token. Only the rssi field changes between calls.
            File.WriteAllText(Tokens, Key + " GKChain " + rssi + " 0D0000FB000058000102A1B2C3D4 serial=GK-0021 firmware=1.5.1 battery=64\n");
        }

        public static void Wait(Func<bool> condition, int milliseconds = 30000)
        {
            var end = DateTime.Now.AddMilliseconds(milliseconds);
            while (!condition())
            {
                // Wait fails the test when time runs out instead of returning false.
                Assert.True(DateTime.Now < end, "timed out");
                Thread.Sleep(100);
            }
        }

        public void Dispose()
        {
            // The service stops before its port variable and the dongle go away.
            Service.ManualStop();
            Environment.SetEnvironmentVariable("GATEKEEPER_BLE_PORT", null);
            Dongle.Dispose();
            File.Delete(Tokens);
        }
    }

    public class RetailServiceTests : IClassFixture<RetailServiceFixture>
    {
        private readonly RetailServiceFixture f;

        public RetailServiceTests(RetailServiceFixture fixture)
        {
            f = fixture;
        }

        [Fact]
        public void PairsTheCloseKeyLogsInWithItsPinAndLocksWhenItWalksAway()
        {
            var c = f.Channel;
            // The fixture is shared by the class, so an earlier test may have left a key paired.
            c.Unpair();
            f.SetKey(-45);
            Assert.Null(c.BeginPair(PairMode.Keyfob));
            RetailServiceFixture.Wait(() => c.IsKeyRegistered);
            Assert.Equal(RetailServiceFixture.Key, c.Address);
            c.PutCredential("alice", "HOST", "pw", "4321");
            c.Login = LoginOption.FOB;
            RetailServiceFixture.Wait(() => c.Decision.HasFlag(DecisionType.Unlock));
            // A refused PIN gets an empty string, not an error.
            Assert.Equal("alice|HOST|pw", PingLogin("4321"));
            Assert.Equal("", PingLogin("9999"));

            c.AutoLock = true;
            // At -85 the key is still seen, but far enough away to decide Lock.
            f.SetKey(-85);
            RetailServiceFixture.Wait(() => c.Decision.HasFlag(DecisionType.Lock));
            Assert.True(c.IsKeyVisible);
            RetailServiceFixture.Wait(() => f.Log.GetEvents().Any(e => e.RenderedMessage == "Automatic Lock"));

            c.Unpair();
            Assert.False(c.IsKeyRegistered);
            // Unpair also clears the identity saved in the settings file.
            Assert.Null(GateKeeper.Retail.Service.Settings.Load().PairedKeyIdentity);
        }

        [Fact]
        public void PairingGoesOnPastAPhoneOfAnotherType()
        {
            var c = f.Channel;
            c.Unpair();
            // A close phone with the app's magic byte but type 02.
            File.WriteAllText(f.Tokens, "C0:FF:EE:00:00:04 - -45 0D00170200550807060504030201\n");
            Assert.Null(c.BeginPair(PairMode.Keyfob));
            // Two scan lines show the phone was met again without being paired.
            RetailServiceFixture.Wait(() => f.Log.GetEvents().Count(e => e.RenderedMessage.StartsWith("Scan: C0:FF:EE:00:00:04")) >= 2);
            Assert.Equal(PairMode.Key, c.PairMode);
            Assert.False(c.IsKeyRegistered);
            c.Unpair();
        }

        [Fact]
        public void ContractSettingsReachTheServiceAndItsFile()
        {
            var c = f.Channel;
            c.LockDistance = 0.5;
            // A distance of 0.5 is saved as LockRSSI 75.
            Assert.Equal(75, GateKeeper.Retail.Service.Settings.Load().LockRSSI);
            Assert.Equal(0.5, c.LockDistance);

            c.Login = LoginOption.Touch;
            // Touch is saved as CLICK.
            Assert.Equal(LoginOption.CLICK, GateKeeper.Retail.Service.Settings.Load().Login);

            c.DashboardNotification = true;
            Assert.True(c.DashboardNotification);
            Assert.False(c.DashboardNotification);
        }

        [Fact]
        public void SessionLocksAndUnlocksAreCountedSavedAndLoaded()
        {
            var before = f.Channel.StatsData.TotalLocks;
            var secureBefore = f.Channel.StatsData.TotalSecureTime;
            // Set before the lock, so the lock adds 120 s of secure time (checked below as
            // secureBefore + 120).
            f.Channel.ScreensaverTimeout = 120;
            f.Service.ManualSessionChange(new SessionSwitchEventArgs(SessionSwitchReason.SessionLock));
            f.Service.ManualSessionChange(new SessionSwitchEventArgs(SessionSwitchReason.SessionUnlock));

            var saved = new Statistics();
            // Read back from the file, proving the counts were saved and not only held in memory.
            Assert.True(saved.Load(Path.Combine(RetailServiceFixture.Data, "retail-stats.json")));
            Assert.Equal(before + 1, saved.TotalLocks);
            Assert.Equal(secureBefore + 120, saved.TotalSecureTime);
            Assert.Equal(f.Channel.StatsData.TotalUnlocks, saved.TotalUnlocks);
            Assert.Equal(f.Channel.StatsData.Today.Locks, saved.Today.Locks);
        }

        /// <summary>
        /// Asks the credential provider's pipe to log in with the PIN, as the native provider does:
        /// user|domain|password, or empty when refused.
        /// </summary>
        private static string PingLogin(string pin)
        {
            using (var pipe = new NamedPipeClientStream(CredentialProvider.NAMED_PIPE_NAME))
            {
                pipe.Connect(10000);
                // Request: int 1, the PIN length in chars, then the PIN in UTF-16. BitConverter
                // uses machine byte order.
                Write(pipe, BitConverter.GetBytes(1));
                Write(pipe, BitConverter.GetBytes(pin.Length));
                Write(pipe, Encoding.Unicode.GetBytes(pin));
                // The reply starts with 0 when refused. Otherwise three length-prefixed strings
                // follow, then 16 bytes.
                if (ReadInt(pipe) == 0)
                    return "";
                var cred = ReadString(pipe) + "|" + ReadString(pipe) + "|" + ReadString(pipe);
                // Read so that the reply is consumed whole. Their content is not checked.
                Read(pipe, 16);
                return cred;
            }
        }

        private static void Write(Stream s, byte[] b) => s.Write(b, 0, b.Length);

        private static byte[] Read(Stream s, int n)
        {
            var b = new byte[n];
            for (int r = 0, k; r < n; r += k)
                Assert.True((k = s.Read(b, r, n - r)) > 0);
            return b;
        }

        private static int ReadInt(Stream s) => BitConverter.ToInt32(Read(s, 4), 0);
        /// <summary>
        /// The length is in chars of 2 bytes each: 5 chars → 10 bytes.
        /// </summary>
        private static string ReadString(Stream s) => Encoding.Unicode.GetString(Read(s, ReadInt(s) * 2));
    }
}
