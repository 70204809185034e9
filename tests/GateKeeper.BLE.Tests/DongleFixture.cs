using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using GateKeeper.BLE;
using GateKeeper.BLE.TI;
using GateKeeper.Stubs.Dongle;
using Xunit;

namespace GateKeeper.BLE.Tests
{
    /// <summary>
    /// All tests share one dongle stand-in and controller, one at a time: the port setting is
    /// process-wide.
    /// </summary>
    [CollectionDefinition("dongle")]
    public class DongleCollection : ICollectionFixture<DongleFixture>
    {
    }

    /// <summary>
    /// The dongle stand-in advertising the tokens below, and a BLEController scanning through it
    /// with one TIAdapter found through the port setting.
    /// </summary>
    public sealed class DongleFixture : IDisposable
    {
        /// <summary>
        /// Silent is the only token marked connect=no, so connects to it get no answer; the wait
        /// below never requires it.
        /// </summary>
        public const string Chain = "C0:FF:EE:00:00:01", Halberd = "C0:FF:EE:00:00:02", Badge = "C0:FF:EE:00:00:03", Silent = "C0:FF:EE:00:00:06";
        /// <summary>
        /// The two phone lines are reported under these ids, not under their addresses; the
        /// constructor waits for scans keyed by them.
        /// </summary>
        public const string AndroidId = "72623859790382856", IPhoneId = "9833440827789222417";

        // Manufacturer data starts with the company id 0D00. Token layouts: [1] version + 100;
        // 12 bytes: [2] button [3] motion [4] battery [5] mode [6..7] count [8..11] OTP.
        public const string Tokens =
            Chain + "   GKChain -45 0D0000FB010258000102A1B2C3D4 serial=GK-0001 firmware=1.5.1 battery=88\n" +
            Halberd + " Halberd -50 0D0000FA0100 serial=HB-0002 firmware=1.5.0 battery=77\n" +
            Badge + "   GKBadge -80 0D0000FC00000F01000000000001 serial=BG-0003 firmware=1.4.8\n" +
            "C0:FF:EE:00:00:04 - -60 0D00170100550807060504030201   # Android app\n" +
            "C0:FF:EE:00:00:05 - -65 - uuid=5A0101181122334455667788   # iOS app\n" +
            Silent + "  GKChain -90 0D0000FB00005000000000000000   connect=no\n";

        /// <summary>
        /// A fresh directory per fixture, so runs side by side never share a tokens file.
        /// </summary>
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "gk-ble-" + Guid.NewGuid().ToString("N"));
        public readonly Dongle Dongle;
        public readonly TIAdapter Adapter = new TIAdapter();
        public readonly BLEController Controller;
        public readonly ConcurrentDictionary<string, GKScanData> Scans = new ConcurrentDictionary<string, GKScanData>();
        public readonly ConcurrentQueue<(object sender, GKScanData scan)> Tracked = new ConcurrentQueue<(object, GKScanData)>();

        public DongleFixture()
        {
            Directory.CreateDirectory(Dir);
            File.WriteAllText(Path.Combine(Dir, "tokens.txt"), Tokens);
            Dongle = new Dongle(Path.Combine(Dir, "tokens.txt"));
            // This must be set before Controller.Start, because the adapter finds the dongle's
            // port through this setting.
            Environment.SetEnvironmentVariable(PortDetector.PortSetting, Dongle.PortName);

            Controller = new BLEController(new List<IBLEAdapter> { Adapter })
            {
                // Only this adapter's scans are kept. A later scan replaces an earlier one for the
                // same id.
                ScanReceived = (s, e) => { if (s == Adapter) Scans[e.DeviceID] = e; },
                TrackedDeviceUpdated = (s, e) => Tracked.Enqueue((s, e)),
            };
            Controller.Start(true);
            // Tests assume all five advertisers are already known, so the fixture blocks for up to
            // 20 s and fails if any is missing.
            Wait(() => Scans.ContainsKey(Chain) && Scans.ContainsKey(Halberd) && Scans.ContainsKey(Badge) && Scans.ContainsKey(AndroidId) && Scans.ContainsKey(IPhoneId), 20000);
        }

        public static void Wait(Func<bool> condition, int milliseconds)
        {
            // The condition is checked before the deadline, so a condition that already holds
            // returns without sleeping. A timeout fails through Assert, not by returning.
            var end = DateTime.Now.AddMilliseconds(milliseconds);
            while (!condition())
            {
                Assert.True(DateTime.Now < end, "timed out");
                Thread.Sleep(50);
            }
        }

        public void Dispose()
        {
            // The controller stops before its adapter goes. The port setting is cleared before the
            // dongle closes. The directory is removed only after the dongle that was given its
            // file.
            Controller.Stop();
            Adapter.Dispose();
            Environment.SetEnvironmentVariable(PortDetector.PortSetting, null);
            Dongle.Dispose();
            Directory.Delete(Dir, true);
        }
    }
}
