/*
 * Runs the controller's jobs against a dongle stub that the "dongle" collection shares: the tests
 * read the scan results the fixture has already gathered, or they drive the controller or adapter
 * and then check the event lines (beep, key, dfu) that the stub records in its Events queue.
 * Because the fixture is shared, the constructor empties that queue, and any test that changes
 * shared state puts it back in a finally block. The firmware tests build a package zip on disk,
 * run the blocking update on a pool task and cap the wait at sixty seconds, so a bootloader that
 * hangs fails the test instead of stalling the run.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using GateKeeper.BLE.DFU;
using GateKeeper.BLE.Devices;
using GateKeeper.Common;
using Xunit;

namespace GateKeeper.BLE.Tests
{
    /// <summary>
    /// The jobs the service asks of BLEController, run through a TIAdapter against the dongle
    /// stand-in.
    /// </summary>
    [Collection("dongle")]
    public class BLEControllerTests
    {
        /// <summary>
        /// One fixture instance serves every test in the collection; it owns the dongle stub, the
        /// open adapter, the controller and the dictionaries that scan callbacks fill.
        /// </summary>
        readonly DongleFixture f;

        public BLEControllerTests(DongleFixture fixture)
        {
            f = fixture;
            // TryTake without a timeout returns false at once on an empty queue, so this loop only
            // drops events left by earlier tests and never blocks.
            while (f.Dongle.Events.TryTake(out _)) { }
        }

        /// <summary>
        /// Returns null instead of throwing when nothing arrives within 5000 ms, so a missing event
        /// shows up as an Equal failure that prints the expected line.
        /// </summary>
        string NextEvent() => f.Dongle.Events.TryTake(out var e, 5000) ? e : null;

        [Fact]
        public void ScansDecodeTokenAndAppLayouts()
        {
            var chain = f.Scans[DongleFixture.Chain];
            // The whole decode is compared as one tuple; the ushort and uint casts make the
            // expected element types match Count and OTP, because tuples with different element
            // types are never equal even when the values match.
            Assert.Equal((DeviceType.GKChain, -45, 151, 1, 2, 88, 0, (ushort)258, 0xA1B2C3D4u),
                (chain.DeviceType, chain.RSSI, chain.FirmwareVersion, chain.Button, chain.Motion, chain.Battery, chain.AdvMode, chain.Count, chain.OTP));
            // The 4-byte layout carries no battery: a close token's is read over a connection.
            var halberd = f.Scans[DongleFixture.Halberd];
            // Firmware 150 here against 151 for the chain token is what splits the two in the key
            // exchange test below.
            Assert.Equal((DeviceType.Halberd, 150, 1, 0, 77), (halberd.DeviceType, halberd.FirmwareVersion, halberd.Button, halberd.Motion, halberd.Battery));
            var android = f.Scans[DongleFixture.AndroidId];
            // Phones report only a button state and battery; the firmware and OTP fields that
            // tokens carry are not checked for them.
            Assert.Equal((DeviceType.Android, 0, 85), (android.DeviceType, android.Button, android.Battery));
            var iphone = f.Scans[DongleFixture.IPhoneId];
            // The iPhone's RSSI of -65 sits exactly on the threshold used by the nearby-devices
            // test, and that test expects it to be included.
            Assert.Equal((DeviceType.IPhone, 1, 90, -65), (iphone.DeviceType, iphone.Button, iphone.Battery, iphone.RSSI));
            // The fixture started scanning on this adapter, and FindActiveAdapter returns that
            // same instance rather than a new one.
            Assert.True(f.Controller.IsScanning);
            Assert.Same(f.Adapter, f.Controller.FindActiveAdapter());
        }

        [Fact]
        public void TrackedDeviceScansGoOnlyToTrackedDeviceUpdated()
        {
            // Setting the tracked address sends that token's scans to the tracked callback instead
            // of the general scan callback.
            f.Controller.TrackedDevice = DongleFixture.Chain;
            try
            {
                // At least one tracked update shows the diversion has taken effect before the
                // dictionaries are cleared.
                DongleFixture.Wait(() => f.Tracked.Any(), 5000);
                // Both entries are removed; Halberd coming back shows that a scan round has
                // passed, and Chain staying absent in that round shows its scans no longer reach
                // Scans.
                f.Scans.TryRemove(DongleFixture.Chain, out _);
                f.Scans.TryRemove(DongleFixture.Halberd, out _);
                DongleFixture.Wait(() => f.Scans.ContainsKey(DongleFixture.Halberd), 5000);
                Assert.False(f.Scans.ContainsKey(DongleFixture.Chain));
                // The cast to object gives the expected tuple the same element type as the
                // recorded sender, so the tuple comparison can succeed.
                Assert.All(f.Tracked, t => Assert.Equal((DongleFixture.Chain, (object)f.Adapter), (t.scan.DeviceID, t.sender)));
            }
            finally
            {
                // Restored in finally, and the wait for Chain to reappear keeps later tests in the
                // collection from missing it in Scans.
                f.Controller.TrackedDevice = null;
                DongleFixture.Wait(() => f.Scans.ContainsKey(DongleFixture.Chain), 5000);
            }
        }

        [Fact]
        public void NearbyDevicesAboveRssiStrongestFirstWithSerials()
        {
            // Threshold -65 with a limit of 10 keeps all four devices, strongest first: the chain
            // token at -45 leads and the iPhone at exactly -65 comes last; a phone's Serial is its
            // own address.
            var near = f.Controller.GetNearbyDevices(-65, 10).ToList();
            Assert.Equal(new[] { (DongleFixture.Chain, "GK-0001"), (DongleFixture.Halberd, "HB-0002"), (DongleFixture.AndroidId, DongleFixture.AndroidId), (DongleFixture.IPhoneId, DongleFixture.IPhoneId) },
                near.Select(d => (d.DeviceID, d.Serial)));
            // With a limit of 1, only the strongest device (the chain token at -45) remains.
            Assert.Equal(DongleFixture.Chain, f.Controller.GetNearbyDevices(-65, 1).Single().DeviceID);
        }

        [Fact]
        public void PingBeepsTheToken()
        {
            // A successful ping makes the stub log a beep for that address; an address the stub
            // does not know makes Ping return false.
            Assert.True(f.Controller.Ping(DongleFixture.Chain));
            Assert.Equal("beep " + DongleFixture.Chain, NextEvent());
            Assert.False(f.Controller.Ping("C0:FF:EE:99:99:99"));
        }

        [Fact]
        public void ConnectedTokenGivesLinkRssiSerialAndBattery()
        {
            // Connects through the adapter directly, bypassing the controller, with a 5000 ms
            // timeout.
            var device = f.Controller.FindActiveAdapter().Connect(BTAddress.Parse(DongleFixture.Chain), 5000);
            Assert.NotNull(device);
            var gk = new GKBLEDevice(device);
            // The link RSSI matches the advertised -45, and the firmware string "1.5.1"
            // corresponds to the 151 seen in the scan.
            Assert.Equal((-45, "GK-0001", 88, "1.5.1"), (gk.ReadRSSI(), gk.ReadSerial(), gk.ReadBattery(), gk.ReadFirmware()));
            Assert.True(gk.Disconnect());
            // After the link drops, ReadRSSI returns null rather than throwing.
            DongleFixture.Wait(() => !device.IsConnected, 2000);
            Assert.Null(gk.ReadRSSI());
        }

        [Fact]
        public void SecureKeyExchangeWritesANewKeyFromFirmware151()
        {
            // The stub logs the written key as hex; BitConverter.ToString gives pairs such as
            // "0A-1B", and removing the dashes gives the form the event carries.
            var key = f.Controller.SecureKeyExchange(DongleFixture.Chain);
            Assert.Equal(16, key.Length);
            Assert.Equal("key " + DongleFixture.Chain + " " + BitConverter.ToString(key).Replace("-", ""), NextEvent());
            // Firmware 1.5.0 is too old, and a phone holds no key.
            Assert.Null(f.Controller.SecureKeyExchange(DongleFixture.Halberd));
            Assert.Null(f.Controller.SecureKeyExchange(DongleFixture.AndroidId));
            // A 200 ms wait with no event shows that neither refused exchange wrote anything to
            // the dongle.
            Assert.False(f.Dongle.Events.TryTake(out _, 200));
        }

        [Fact]
        public async Task FirmwareUpdateFlashesAPackageThroughTheBootloader()
        {
            var zip = Path.Combine(f.Dir, "fw.zip");
            // The init packet written below is 12 header bytes plus a 32-byte signature, which is
            // why 44 bytes are written.
            using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            {
                // Init packet: device type, revision, application version, one softdevice id, then
                // the 32-byte signature.
                using (var s = archive.CreateEntry("application.dat").Open())
                    s.Write(new byte[] { 1, 0, 2, 0, 3, 0, 0, 0, 1, 0, 0xFE, 0xFF }.Concat(Enumerable.Repeat((byte)0x5A, 32)).ToArray(), 0, 44);
                // The image is the 150 bytes 0 through 149, and the stub's dfu event reports that
                // byte count.
                using (var s = archive.CreateEntry("application.bin").Open())
                    s.Write(Enumerable.Range(0, 150).Select(i => (byte)i).ToArray(), 0, 150);
            }

            // UpdateFirmware blocks, so it runs on a pool task; the WhenAny race against a 60 s
            // delay bounds the wait.
            var update = Task.Run(() => f.Controller.UpdateFirmware(DFUPackageProcessor.ProcessFile(zip), DongleFixture.Badge));
            // Same checks that the update task, not the delay, finished first.
            Assert.Same(update, await Task.WhenAny(update, Task.Delay(60000)));
            Assert.True(await update);
            Assert.Equal("dfu " + DongleFixture.Badge + " 150", NextEvent());
            // The package embedded in the assembly is not in the tree.
            Assert.False(f.Controller.UpdateFirmware(DongleFixture.Badge));
        }

        [Theory]
        [InlineData("mute", typeof(TimeoutException))]
        [InlineData("invalid", typeof(InvalidOperationException))]
        public async Task FirmwareUpdateFailsWhenTheBootloaderDoesNotAnswerOrRejectsTheImage(string dfu, Type error)
        {
            // A private device script for one badge whose dfu= field selects how the stub's
            // bootloader behaves ("mute" or "invalid"); the advertisement hex is passed through as
            // it stands.
            var file = Path.Combine(f.Dir, dfu + ".txt");
            File.WriteAllText(file, DongleFixture.Badge + " GKBadge -45 0D0000FC00000F01000000000001 firmware=1.4.8 dfu=" + dfu + "\n");
            var zip = Path.Combine(f.Dir, dfu + ".zip");
            using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            {
                using (var s = archive.CreateEntry("application.dat").Open())
                    s.Write(new byte[] { 1, 0, 2, 0, 3, 0, 0, 0, 1, 0, 0xFE, 0xFF }.Concat(Enumerable.Repeat((byte)0x5A, 32)).ToArray(), 0, 44);
                using (var s = archive.CreateEntry("application.bin").Open())
                    s.Write(new byte[20], 0, 20);
            }

            // A separate dongle stub and adapter on their own port, so the shared fixture's dongle
            // is left untouched.
            using (var dongle = new Stubs.Dongle.Dongle(file))
            using (var adapter = new TI.TIAdapter())
            {
                Assert.True(adapter.Open(new System.Collections.Generic.List<string> { dongle.PortName }));
                // Calls FirmwareUpdater on the adapter directly, so its exception reaches the task
                // instead of being folded into a bool.
                var update = Task.Run(() => new FirmwareUpdater().Update(adapter, BTAddress.Parse(DongleFixture.Badge), DFUPackageProcessor.ProcessFile(zip)));
                Assert.Same(update, await Task.WhenAny(update, Task.Delay(60000)));
                // "mute" must end in TimeoutException and "invalid" in InvalidOperationException,
                // as the InlineData rows pair them.
                await Assert.ThrowsAsync(error, () => update);
            }
        }
    }
}
