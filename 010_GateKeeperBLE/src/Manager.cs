/*
 * Keeps one Bluetooth adapter scanning on a background thread and turns the adapters' scan results
 * into DeviceScan events. Run opens adapters in list order, keeps one that opens as ActiveAdapter,
 * keeps it scanning, and reopens it when no scan has arrived for RESET_ADAPTER_SECONDS. Each
 * adapter calls ProcessScan, which decodes the advertisement, records the device id with its type
 * and address in idAddressMap, updates lastScan and raises ScanReceived. Connect, Pair,
 * SecureKeyExchange and UpdateFirmware need the active adapter open and the id already seen in a
 * decoded scan, and return null or false otherwise.
 */
using System;
using System.Linq;
using System.Threading;
using System.Runtime.InteropServices;
using System.Collections.Concurrent;
using System.Collections.Generic;
using GateKeeper.BLE.DFU;
using GateKeeper.BLE.TI;
using GateKeeper.Common;

namespace GateKeeper.BLE
{
    public class Manager : IDisposable
    {
        private const byte ANDROID_MAGIC = 0x17;
        private const byte IOS_MAGIC = 0x18;

        /// <summary>
        /// A battery read is attempted only when the advertisement's RSSI is above this, so -55
        /// qualifies and -70 does not.
        /// </summary>
        private const int BATTERY_READ_THRESH = -60;
        /// <summary>
        /// Seconds without any scan result before Run closes and reopens the active adapter.
        /// </summary>
        private const int RESET_ADAPTER_SECONDS = 30;

        public IBTAdapter ActiveAdapter { get; private set; }

        private List<IBTAdapter> adapters;

        public EventHandler<DeviceScan> ScanReceived { get; set; }

        public bool Started { get; private set; }

        private Thread scanThread;

        /// <summary>
        /// Written by ProcessScan and read by the public connection methods, so a device id works
        /// only after a scan decoded it; the most recent address for an id wins.
        /// </summary>
        private ConcurrentDictionary<string, (DeviceType type, BTAddress address)> idAddressMap = new ConcurrentDictionary<string, (DeviceType, BTAddress)>();
        /// <summary>
        /// Per address, the time of the last successful battery read and its level; the level is -1
        /// until a read succeeds.
        /// </summary>
        private Dictionary<BTAddress, (DateTime time, int battery)> batteryReadings = new Dictionary<BTAddress, (DateTime, int)>();
        private Dictionary<BTAddress, string> nameMap = new Dictionary<BTAddress, string>();

        /// <summary>
        /// Set by ProcessScan from each scan's time and by Run on open or reset; Run compares it
        /// with DateTime.Now.
        /// </summary>
        private DateTime lastScan = DateTime.Now;

        private BTAddress iosAddress = new BTAddress(0);
        private int iosVersion = 0;
        private int iosButton = 0;
        private int iosBattery = 100;

        public Manager(List<IBTAdapter> adapters)
        {
            this.adapters = adapters;

            scanThread = new Thread(new ThreadStart(Run));
            foreach (var a in adapters)
            {
                // Assignment replaces any handler already on the adapter.
                a.ScanReceived = ProcessScan;
            }
        }

        public void Dispose()
        {
            Stop();
        }

        public void Start()
        {
            if (!Started)
            {
                // A new thread each time, since a thread that has ended cannot be started again.
                // Started is set by Run itself once the thread runs, not here.
                scanThread = new Thread(new ThreadStart(Run));
                scanThread.Start();
            }
        }

        public void Stop()
        {
            if (Started)
            {
                // Interrupt raises ThreadInterruptedException when the thread next blocks, such as
                // in Thread.Sleep, which ends Run; Join waits for that before the adapters are
                // closed.
                scanThread.Interrupt();
                scanThread.Join();
                foreach (var a in adapters)
                {
                    a.Close();
                }
                ActiveAdapter = null;
                Started = false;
            }
        }

        public IBTDevice Connect(string deviceID)
        {
            if (ActiveAdapter != null && ActiveAdapter.IsOpen && idAddressMap.TryGetValue(deviceID, out var device))
            {
                // The last argument is true only for ids decoded as DeviceType.Unknown.
                return ActiveAdapter.Connect(device.address, 7000, device.type == DeviceType.Unknown);
            }
            return null;
        }

        public BTPairInfo Pair(string deviceID)
        {
            if (ActiveAdapter != null && ActiveAdapter.IsOpen && idAddressMap.TryGetValue(deviceID, out var device))
            {
                // Only these three types are connected to: the device beeps, its serial is read
                // and it is disconnected; SerialNumber is null if the read returned nothing.
                if (device.type == DeviceType.Chain || device.type == DeviceType.Halberd || device.type == DeviceType.Badge)
                {
                    var d = ActiveAdapter.Connect(device.address, 7000, false);
                    if (d != null)
                    {
                        var gk = new GKDevice(d);
                        gk.Beep();
                        var serial = gk.ReadSerial();
                        gk.Disconnect();
                        return new BTPairInfo()
                        {
                            DeviceID = deviceID,
                            SerialNumber = serial,
                            Type = device.type
                        };
                    }
                    else
                    {
                        return null;
                    }
                }
                // Other types are paired without a connection and use their id as the serial
                // number.
                return new BTPairInfo()
                {
                    DeviceID = deviceID,
                    SerialNumber = deviceID,
                    Type = device.type
                };
            }
            return null;
        }

        public byte[] SecureKeyExchange(string deviceID)
        {
            if (ActiveAdapter != null && ActiveAdapter.IsOpen && idAddressMap.TryGetValue(deviceID, out var device))
            {
                if (device.type == DeviceType.Chain || device.type == DeviceType.Halberd || device.type == DeviceType.Badge)
                {
                    var d = ActiveAdapter.Connect(device.address, 7000, false);
                    if (d != null)
                    {
                        // A GUID's bytes give the 16 bytes WriteKey requires.
                        var key = Guid.NewGuid().ToByteArray();
                        var gk = new GKDevice(d);
                        var ok = false;
                        // Up to five firmware reads; the first one that parses as a Version
                        // decides. "1.5.1" and "1.6" pass, while "1.5" fails because a Version
                        // with no build number sorts below 1.5.1.
                        for (int i = 0; i < 5; i++)
                        {
                            var firmware = gk.ReadFirmware();
                            if (firmware != null && System.Version.TryParse(firmware, out var version))
                            {
                                ok = version >= new Version(1, 5, 1);
                                break;
                            }
                        }
                        if (!ok)
                        {
                            gk.Disconnect();
                            return null;
                        }
                        // The key is returned only once a write reports success, after at most
                        // five attempts; the device is disconnected on every path.
                        for (int i = 0; i < 5; i++)
                        {
                            if (gk.WriteKey(key))
                            {
                                gk.Disconnect();
                                return key;
                            }
                        }
                        gk.Disconnect();
                        return null;
                    }
                }
            }
            return null;
        }

        public bool UpdateFirmware(DFUPackage package, string deviceID)
        {
            try
            {
                if (ActiveAdapter != null && ActiveAdapter.IsOpen && idAddressMap.TryGetValue(deviceID, out var device))
                {
                    if (device.type == DeviceType.Chain || device.type == DeviceType.Halberd || device.type == DeviceType.Badge)
                    {
                        // Update runs to completion here; any exception from it is swallowed and
                        // reported as false.
                        var updater = new FirmwareUpdater();
                        updater.Update(this.ActiveAdapter, device.address, package);
                        return true;
                    }
                }
            }
            catch (Exception)
            {

            }
            return false;
        }

        private void Run()
        {
            Started = true;
            while (true)
            {
                try
                {
                    // Adapters earlier in the list are preferred: each pass tries to open every
                    // adapter ahead of the active one, and one that opens replaces it. When the
                    // active adapter is reached and open, the pass stops there; if it has closed,
                    // the search goes on to later adapters.
                    foreach (var a in adapters)
                    {
                        if (ActiveAdapter != a)
                        {
                            a.Open();
                            if (!a.IsOpen)
                            {
                                continue;
                            }
                            Serilog.Log.Information("Changing BLE adapater: " + a.Name);
                            if(ActiveAdapter != null)
                            {
                                ActiveAdapter.Close();
                            }
                            ActiveAdapter = a;
                            ActiveAdapter.StartScanning();
                            lastScan = DateTime.Now;
                            break;
                        }
                        else if (ActiveAdapter.IsOpen)
                        {
                            // With the last scan seen 31 seconds ago the adapter is closed and
                            // reopened, and the timer restarts, so the next reset comes at least
                            // 30 seconds later.
                            if ((DateTime.Now - lastScan).TotalSeconds > RESET_ADAPTER_SECONDS)
                            {
                                Serilog.Log.Information("Resetting adapter - no scans seen");
                                ActiveAdapter.Close();
                                ActiveAdapter.Open();
                                lastScan = DateTime.Now;
                            }

                            if (ActiveAdapter.IsScanning)
                            {
                                break;
                            }
                            ActiveAdapter.StartScanning();
                            break;
                        }
                    }

                    // An adapter that closed and was not replaced in this pass is dropped, so the
                    // next pass searches again.
                    if (ActiveAdapter != null && !ActiveAdapter.IsOpen)
                    {
                        Serilog.Log.Information("BLE adpater closed: " + ActiveAdapter.Name);
                        ActiveAdapter = null;
                    }
                    Thread.Sleep(500);
                }
                catch (ThreadInterruptedException)
                {
                    // An interrupt from Stop ends the loop; other errors are logged below and the
                    // loop goes on.
                    break;
                }
                catch (Exception ex)
                {
                    Serilog.Log.Error(ex, "Error in BLE.Manager.Run()");
                }
            }
        }

        private void ProcessScan(object sender, BTScanResult i)
        {
            try
            {
                // Any scan, decoded or not, refreshes the timer Run uses to decide on a reset.
                lastScan = i.Time;
                DeviceScan scan = null;
                string name = i.Name;
                // A name from nameMap is used when the advertisement carries none.
                if (string.IsNullOrEmpty(name) && nameMap.ContainsKey(i.Address))
                {
                    name = nameMap[i.Address];
                }
                if (name == "GKChain" || name == "Halberd" || name == "GKBadge")
                {
                    // The version is ManufacturerData[1] minus 100, or -1 when there are fewer
                    // than two bytes; a byte of 251 gives 151.
                    int ver = (i.ManufacturerData != null && i.ManufacturerData.Length >= 2) ? (i.ManufacturerData[1] - 100) : -1;

                    // 300 - 150 = 150 and 300 - 153 = 147; these versions carry a 4-byte payload
                    // with button and motion but no battery level.
                    if (ver == 300 - 150 || ver == 300 - 153)
                    {
                        if (i.ManufacturerData != null && i.ManufacturerData.Length == 4)
                        {
                            if (!batteryReadings.ContainsKey(i.Address))
                            {
                                // A time of DateTime(0) makes the first qualifying scan trigger a
                                // read; the -1 level is reported until one succeeds.
                                batteryReadings.Add(i.Address, (new DateTime(0), -1));
                            }
                            if (ActiveAdapter is TIAdapter)
                            {
                                // The read connects from inside this callback, at most once a day
                                // per address, and only on a TIAdapter with RSSI above the
                                // threshold; on other adapters Battery stays -1.
                                if ((i.Time - batteryReadings[i.Address].time).TotalDays >= 1 && i.RSSI > BATTERY_READ_THRESH)
                                {
                                    var d = this.ActiveAdapter.Connect(i.Address, 6000, false);
                                    if (d != null)
                                    {
                                        var gk = new GKDevice(d);
                                        var battLevel = gk.ReadBattery();
                                        if (battLevel != null)
                                        {
                                            batteryReadings[i.Address] = (i.Time, (int)battLevel.Value);
                                        }
                                        d.Disconnect();
                                    }
                                }
                            }
                            // GKChain maps to Chain, GKBadge to Badge, and the remaining name,
                            // Halberd, to Halberd.
                            scan = new DeviceScan()
                            {
                                Time = i.Time,
                                DeviceType = (name == "GKChain" ? DeviceType.Chain : (name == "GKBadge" ? DeviceType.Badge : DeviceType.Halberd)),
                                DeviceID = i.Address.ToString(),
                                RSSI = i.RSSI,
                                FirmwareVersion = ver,
                                Button = i.ManufacturerData[2],
                                Motion = i.ManufacturerData[3],
                                Battery = batteryReadings[i.Address].battery
                            };
                        }
                    }
                    else if (ver == 151 || ver == 152)
                    {
                        // Layout of the 12 bytes: [2] button, [3] motion, [4] battery, [5]
                        // advertising mode, [6..7] count and [8..11] OTP, both most significant
                        // byte first.
                        if (i.ManufacturerData != null && i.ManufacturerData.Length == 12)
                        {
                            var s = new DeviceScan();
                            s.Time = i.Time;
                            s.DeviceType = (name == "GKChain" ? DeviceType.Chain : (name == "GKBadge" ? DeviceType.Badge : DeviceType.Halberd));
                            s.DeviceID = i.Address.ToString();
                            s.RSSI = i.RSSI;
                            s.FirmwareVersion = ver;
                            s.Button = i.ManufacturerData[2];
                            s.Motion = i.ManufacturerData[3];
                            s.Battery = i.ManufacturerData[4];
                            s.AdvMode = i.ManufacturerData[5];
                            // The two bytes are reversed for BitConverter, so on a little-endian
                            // host [6]=0x01 and [7]=0x02 give 0x0102 = 258.
                            s.Count = BitConverter.ToUInt16(new byte[] { i.ManufacturerData[7], i.ManufacturerData[6] }, 0);
                            s.OTP = BitConverter.ToUInt32(new byte[] { i.ManufacturerData[11], i.ManufacturerData[10], i.ManufacturerData[9], i.ManufacturerData[8] }, 0);
                            scan = s;
                        }
                    }
                }
                else if (i.ServiceUUID != null && i.ServiceUUID.Length == 12 && i.ServiceUUID[3] == IOS_MAGIC && i.ServiceUUID[2] == 1)
                {
                    // The id is bytes 4..11 of the service UUID read as one integer and written in
                    // decimal; [0] is battery, [1] button and [2], always 1 here, the version.
                    // Type Unknown makes Connect pass true.
                    var s = new DeviceScan()
                    {
                        Time = i.Time,
                        DeviceType = DeviceType.Unknown,
                        DeviceID = BitConverter.ToUInt64(i.ServiceUUID, 4).ToString(),
                        RSSI = i.RSSI,
                        FirmwareVersion = i.ServiceUUID[2],
                        Button = i.ServiceUUID[1],
                        Motion = 0,
                        Battery = i.ServiceUUID[0]
                    };
                    scan = s;
                }
                else if (i.ManufacturerData != null && i.ManufacturerData.Length == 12 && i.ManufacturerData[0] == ANDROID_MAGIC && i.ManufacturerData[1] == 1)
                {
                    // Same layout read from manufacturer data, with battery at [3] and type
                    // Sensor.
                    var s = new DeviceScan()
                    {
                        Time = i.Time,
                        DeviceType = DeviceType.Sensor,
                        DeviceID = BitConverter.ToUInt64(i.ManufacturerData, 4).ToString(),
                        RSSI = i.RSSI,
                        FirmwareVersion = i.ManufacturerData[1],
                        Button = i.ManufacturerData[2],
                        Motion = 0,
                        Battery = i.ManufacturerData[3]
                    };
                    scan = s;
                }

                if (scan != null)
                {
                    // Only decoded scans are recorded and raised; other scans only refresh
                    // lastScan.
                    idAddressMap[scan.DeviceID] = (scan.DeviceType, i.Address);
                    this.ScanReceived?.Invoke(this, scan);
                }
            }
            catch (Exception ex)
            {
                // A scan that throws while decoding is logged and dropped.
                Serilog.Log.Error(ex, "Error in BLE.Manager.ProcessScan()");
            }
        }

        private static ulong GenerateHash64(byte[] bytes)
        {

            // Ulong arithmetic wraps modulo 2^64 in the default unchecked context. Each byte is
            // multiplied and mixed with the running value shifted right by 23, and a final XOR
            // with a left shift by 37 spreads the bits. An empty array returns the seed mixed by
            // that final step alone.
            UInt64 hashedValue = 0;
            hashedValue ^= 104395301;
            foreach (var b in bytes)
            {
                hashedValue += (((UInt64)b) * 2654435789) ^ (hashedValue >> 23);
            }
            return (hashedValue ^ (hashedValue << 37));
        }
    }
}
