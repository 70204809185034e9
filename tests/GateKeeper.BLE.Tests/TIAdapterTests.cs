/*
 * Checks how the adapter opens a port and how it behaves when the port, the dongle or a token
 * fails. Most tests start their own dongle stub over an empty device script, so only the behaviour
 * under test is on the line, while the connect tests use the shared fixture and always disconnect.
 * MacSolidSerialPort is internal to the adapter's assembly, so it is reached by reflection:
 * constructed with Activator, closed by its method, and inspected through its private readThread
 * field and BytesToRead property.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using GateKeeper.BLE.TI;
using GateKeeper.Stubs.Dongle;
using Xunit;

namespace GateKeeper.BLE.Tests
{
    /// <summary>
    /// Opening the dongle, and what the adapter does when the dongle or a token does not answer.
    /// </summary>
    [Collection("dongle")]
    public class TIAdapterTests
    {
        /// <summary>
        /// Looked up by name because the test assembly cannot refer to the internal type directly.
        /// </summary>
        static readonly Type MacSolidSerialPort = typeof(TIAdapter).Assembly.GetType("GateKeeper.BLE.TI.MacSolidSerialPort");
        readonly DongleFixture f;

        public TIAdapterTests(DongleFixture fixture)
        {
            f = fixture;
        }

        [Fact]
        public void OpenInitialisesTheDongleAndSkipsAPortInUse()
        {
            Assert.True(f.Adapter.IsOpen);
            Assert.Equal(f.Dongle.PortName, f.Adapter.PortName);
            // The fixture adapter already holds the dongle's port, so a second adapter trying
            // every detected candidate port finds it busy and Open returns false.
            using (var second = new TIAdapter())
                Assert.False(second.Open(PortDetector.DetectCandidatePorts(PortDetector.VID_PID_Selector.TI_CC2540)));
        }

        [Fact]
        public void NoDongleMeansNoOpenAdapter()
        {
            using (var adapter = new TIAdapter())
            {
                // An empty list and a path that does not exist both make Open return false.
                Assert.False(adapter.Open(new List<string>()));
                Assert.False(adapter.Open(new List<string> { "/dev/gk-no-dongle" }));
                Assert.False(adapter.IsOpen);
                // Connect on an adapter that never opened returns null rather than throwing.
                Assert.Null(adapter.Connect(BTAddress.Parse(DongleFixture.Chain), 1000));
            }
        }

        [Fact]
        public void TruncatedFrameFromTheDongleFailsOpen()
        {
            // An empty script means the stub knows no devices, so only its answers to the
            // adapter's setup are exercised.
            var file = Path.Combine(f.Dir, "none.txt");
            File.WriteAllText(file, "");
            // With truncate set, the stub answers with a cut-short frame; Open must report false
            // and leave IsOpen false.
            using (var broken = new Dongle(file, truncate: true))
            using (var adapter = new TIAdapter())
            {
                Assert.False(adapter.Open(new List<string> { broken.PortName }));
                Assert.False(adapter.IsOpen);
            }
        }

        [Fact]
        public void PortClosedThenDisposedByItsUsingBlockClosesQuietly()
        {
            var file = Path.Combine(f.Dir, "none.txt");
            File.WriteAllText(file, "");
            using (var dongle = new Dongle(file))
            {
                // 57600 baud, 8 data bits, one stop bit, no parity.
                var config = new SerialPortConfig(dongle.PortName, 57600, 8, StopBits.One, Parity.None, false, false);
                // Close is called explicitly, then Dispose runs at the end of the using block, so
                // closing a port that is already closed must not throw.
                using (var port = (IDisposable)Activator.CreateInstance(MacSolidSerialPort, config))
                    port.GetType().GetMethod("Close").Invoke(port, null);
            }
            // The unopened port that the adapter keeps after a fault disposes quietly too.
            using ((IDisposable)Activator.CreateInstance(MacSolidSerialPort))
            {
            }
        }

        [Fact]
        public void UnpluggedDongleEndsThePortsReadingAndQueuesNothing()
        {
            var file = Path.Combine(f.Dir, "none.txt");
            File.WriteAllText(file, "");
            // Kept out of a using block because the test disposes it itself, while the port is
            // still open, to act as an unplug.
            var dongle = new Dongle(file);
            var config = new SerialPortConfig(dongle.PortName, 57600, 8, StopBits.One, Parity.None, false, false);
            using (var port = (IDisposable)Activator.CreateInstance(MacSolidSerialPort, config))
            {
                dongle.Dispose();
                // The reader thread sits in a private field; Join returning true within 5 s shows
                // the thread ended on its own once the device went away.
                var reader = (System.Threading.Thread)MacSolidSerialPort.GetField("readThread", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(port);
                Assert.True(reader.Join(5000));
                // No bytes are left queued after the unplug.
                Assert.Equal(0, MacSolidSerialPort.GetProperty("BytesToRead").GetValue(port));
            }
        }

        [Fact]
        public void TokenThatDoesNotAnswerTimesOutAndTheNextConnectWorks()
        {
            // The Silent address never answers, so Connect gives up after 1000 ms and returns
            // null.
            Assert.Null(f.Adapter.Connect(BTAddress.Parse(DongleFixture.Silent), 1000));
            // The adapter must leave its connecting state after the timeout; the connect that
            // follows shows a new attempt then goes through.
            Assert.False(f.Adapter.IsConnecting);
            var device = f.Adapter.Connect(BTAddress.Parse(DongleFixture.Chain), 5000);
            Assert.NotNull(device);
            device.Disconnect();
        }

        [Fact]
        public void DiscoveringAllCharacteristicsUsesTheDevicesOwnLink()
        {
            var device = f.Adapter.Connect(BTAddress.Parse(DongleFixture.Chain), 5000);
            Assert.NotNull(device);
            try
            {
                // 0xFFFF is the end of the handle range searched; with the null-conditional
                // operator a null result compares as null against 7 and fails.
                Assert.Equal(7, device.DiscoverAllCharacteristics(0xFFFF)?.Count);
            }
            finally
            {
                // Disconnected in finally so the shared dongle has no open link when the next test
                // starts.
                device.Disconnect();
            }
        }
    }
}
