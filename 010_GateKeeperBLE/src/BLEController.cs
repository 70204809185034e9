using System;
using System.Linq;
using System.Threading;
using System.Collections.Concurrent;
using System.Collections.Generic;
using GateKeeper.BLE.DFU;
using GateKeeper.BLE.Devices;
using GateKeeper.BLE.TI;
using GateKeeper.Common;

namespace GateKeeper.BLE
{
    /// <summary>
    /// Keeps every adapter in the list open and scanning on a background thread and turns their
    /// advertisements into GKScanData, raised with the adapter as sender: on TrackedDeviceUpdated
    /// for the tracked device, on ScanReceived for all others. Device operations work only for IDs
    /// already seen in a scan, and go through the adapter that saw them last.
    /// </summary>
    public class BLEController : IDisposable
    {
        private const byte ANDROID_MAGIC = 0x17;
        private const byte IOS_MAGIC = 0x18;

        /// <summary>
        /// RSSI must exceed -60 before a battery connection is tried, so only nearby tokens get
        /// connected.
        /// </summary>
        private const int BATTERY_READ_THRESH = -60;
        /// <summary>
        /// If an open adapter reports no advertisement for this many seconds, it is closed and
        /// reopened.
        /// </summary>
        private const int RESET_ADAPTER_SECONDS = 30;
        /// <summary>
        /// GetNearbyDevices lists devices seen within this many seconds.
        /// </summary>
        private const int NEARBY_SECONDS = 5;

        private List<IBLEAdapter> adapters;

        public EventHandler<GKScanData> ScanReceived { get; set; }

        public EventHandler<GKScanData> TrackedDeviceUpdated { get; set; }

        /// <summary>
        /// DeviceID whose scans go to TrackedDeviceUpdated instead of ScanReceived; null for none.
        /// </summary>
        public string TrackedDevice { get; set; }

        public bool Started { get; private set; }

        /// <summary>
        /// True while started with at least one adapter open.
        /// </summary>
        public bool IsScanning
        {
            get { return Started && adapters.Any(a => a.IsOpen); }
        }

        private Thread scanThread;

        /// <summary>
        /// Maps each DeviceID to its type, latest address and the adapter that saw it. Written on
        /// the adapter callbacks and read by callers, hence concurrent.
        /// </summary>
        private ConcurrentDictionary<string, (DeviceType type, BTAddress address, IBLEAdapter adapter)> idAddressMap = new ConcurrentDictionary<string, (DeviceType, BTAddress, IBLEAdapter)>();
        private ConcurrentDictionary<string, GKScanData> lastScans = new ConcurrentDictionary<string, GKScanData>();
        private ConcurrentDictionary<string, string> serials = new ConcurrentDictionary<string, string>();
        private ConcurrentDictionary<BTAddress, (DateTime time, int battery)> batteryReadings = new ConcurrentDictionary<BTAddress, (DateTime, int)>();
        private ConcurrentDictionary<BTAddress, string> nameMap = new ConcurrentDictionary<BTAddress, string>();
        private ConcurrentDictionary<IBLEAdapter, DateTime> lastScan = new ConcurrentDictionary<IBLEAdapter, DateTime>();

        public BLEController(List<IBLEAdapter> adapters)
        {
            this.adapters = adapters;

            foreach (var a in adapters)
            {
                // Replaces any handler already set on the adapter.
                a.ScanReceived = ProcessScan;
            }
        }

        public void Dispose()
        {
            Stop();
        }

        /// <summary>
        /// Starts the adapter thread when enabled is true; with BLE disabled nothing is opened.
        /// </summary>
        public void Start(bool enabled)
        {
            if (enabled && !Started)
            {
                Started = true;
                scanThread = new Thread(new ThreadStart(Run)) { IsBackground = true };
                scanThread.Start();
            }
        }

        public void Stop()
        {
            if (Started)
            {
                // Interrupt wakes Run from Thread.Sleep with ThreadInterruptedException, which
                // ends the loop. Join waits for that before the adapters close, so the loop cannot
                // reopen one afterwards.
                scanThread.Interrupt();
                scanThread.Join();
                foreach (var a in adapters)
                {
                    a.Close();
                    a.LastIsOpen = false;
                }
                Started = false;
            }
        }

        /// <summary>
        /// The first open adapter in list order, or null.
        /// </summary>
        public IBLEAdapter FindActiveAdapter()
        {
            return adapters.FirstOrDefault(a => a.IsOpen);
        }

        public IEnumerable<IBLEAdapter> FindAllActiveAdapters()
        {
            return adapters.Where(a => a.IsOpen).ToList();
        }

        /// <summary>
        /// Devices seen in the last NEARBY_SECONDS at minRssi or stronger, strongest first, at
        /// most max of them. A token's serial is read over a connection once and then kept; a
        /// token whose serial cannot be read is left out. Other types give their DeviceID as
        /// serial.
        /// </summary>
        public IEnumerable<DevicePairInfo> GetNearbyDevices(int minRssi, int max)
        {
            var result = new List<DevicePairInfo>();
            var now = DateTime.Now;

            foreach (var s in lastScans.Values.Where(x => (now - x.Time).TotalSeconds <= NEARBY_SECONDS && x.RSSI >= minRssi).OrderByDescending(x => x.RSSI))
            {
                if (result.Count >= max)
                {
                    break;
                }

                var serial = ReadSerial(s.DeviceID);
                if (serial != null)
                {
                    result.Add(new DevicePairInfo(s.DeviceID, s.DeviceType, s.RSSI, serial));
                }
            }

            return result;
        }

        /// <summary>
        /// Tokens are connected, beeped and disconnected; true when the beep was written. Other
        /// types cannot beep and succeed without a connection, as long as they were seen.
        /// </summary>
        public bool Ping(string deviceID)
        {
            try
            {
                if (deviceID != null && idAddressMap.TryGetValue(deviceID, out var device) && AdapterFor(device.adapter) is IBLEAdapter adapter)
                {
                    if (!IsToken(device.type))
                    {
                        return true;
                    }

                    var d = adapter.Connect(device.address, 7000, false);
                    if (d != null)
                    {
                        var gk = new GKBLEDevice(d);
                        var ok = gk.Beep();
                        gk.Disconnect();
                        return ok;
                    }
                }
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "Error in BLEController.Ping()");
            }
            return false;
        }

        /// <summary>
        /// Returns the new key only after the token accepted the write. Otherwise, and for
        /// non-token types, it returns null. The caller must keep the returned key.
        /// </summary>
        public byte[] SecureKeyExchange(string deviceID)
        {
            try
            {
                if (deviceID != null && idAddressMap.TryGetValue(deviceID, out var device) && IsToken(device.type) && AdapterFor(device.adapter) is IBLEAdapter adapter)
                {
                    var d = adapter.Connect(device.address, 7000, false);
                    if (d != null)
                    {
                        // Guid.NewGuid gives 16 bytes, the length WriteKey requires.
                        var key = Guid.NewGuid().ToByteArray();
                        var gk = new GKBLEDevice(d);
                        var ok = false;
                        // Up to five reads. The first version that parses decides the outcome,
                        // even when it is below 1.5.1.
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
                        // Up to five write attempts. The connection is closed on every exit path.
                        for (int i = 0; i < 5; i++)
                        {
                            if (gk.WriteKey(key))
                            {
                                gk.Disconnect();
                                return key;
                            }
                        }
                        gk.Disconnect();
                    }
                }
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "Error in BLEController.SecureKeyExchange()");
            }
            return null;
        }

        /// <summary>
        /// Flashes the firmware package embedded in this assembly. False when it is missing.
        /// </summary>
        public bool UpdateFirmware(string deviceID)
        {
            try
            {
                return UpdateFirmware(DFUPackageProcessor.ProcessResource(), deviceID);
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "Error in BLEController.UpdateFirmware()");
            }
            return false;
        }

        /// <summary>
        /// Any exception is swallowed and reported as false. True only means Update returned
        /// without throwing.
        /// </summary>
        public bool UpdateFirmware(DFUPackage package, string deviceID)
        {
            try
            {
                if (deviceID != null && idAddressMap.TryGetValue(deviceID, out var device) && IsToken(device.type) && AdapterFor(device.adapter) is IBLEAdapter adapter)
                {
                    var updater = new FirmwareUpdater();
                    updater.Update(adapter, device.address, package);
                    return true;
                }
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "Error in BLEController.UpdateFirmware()");
            }
            return false;
        }

        private static bool IsToken(DeviceType type)
        {
            return type == DeviceType.GKChain || type == DeviceType.Halberd || type == DeviceType.GKBadge;
        }

        /// <summary>
        /// The adapter that saw the device if it is still open, else the first open one.
        /// </summary>
        private IBLEAdapter AdapterFor(IBLEAdapter seenBy)
        {
            return seenBy != null && seenBy.IsOpen ? seenBy : FindActiveAdapter();
        }

        private string ReadSerial(string deviceID)
        {
            if (serials.TryGetValue(deviceID, out var known))
            {
                return known;
            }

            if (!idAddressMap.TryGetValue(deviceID, out var device))
            {
                return null;
            }

            if (!IsToken(device.type))
            {
                return deviceID;
            }

            try
            {
                var adapter = AdapterFor(device.adapter);
                var d = adapter?.Connect(device.address, 7000, false);
                if (d != null)
                {
                    var gk = new GKBLEDevice(d);
                    var serial = gk.ReadSerial();
                    gk.Disconnect();
                    if (serial != null)
                    {
                        serials[deviceID] = serial;
                    }
                    return serial;
                }
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "Error in BLEController.ReadSerial()");
            }
            return null;
        }

        /// <summary>
        /// Runs every 500 ms: every closed adapter is offered the candidate ports, changes of an
        /// adapter's open state are logged, an open adapter without advertisements for
        /// RESET_ADAPTER_SECONDS is reopened, and every open adapter is kept scanning.
        /// </summary>
        private void Run()
        {
            while (true)
            {
                try
                {
                    var ports = PortDetector.DetectCandidatePorts(PortDetector.VID_PID_Selector.TI_CC2540);

                    foreach (var a in adapters)
                    {
                        if (!a.IsOpen)
                        {
                            a.Open(ports);
                        }

                        if (a.IsOpen != a.LastIsOpen)
                        {
                            a.LastIsOpen = a.IsOpen;
                            Serilog.Log.Information((a.IsOpen ? "BLE adapter opened: " : "BLE adapter closed: ") + a.Name);
                            lastScan[a] = DateTime.Now;
                        }

                        if (!a.IsOpen)
                        {
                            continue;
                        }

                        // lastScan is updated by ProcessScan. After the reopen, the IsScanning
                        // check below restarts scanning when needed.
                        if ((DateTime.Now - lastScan.GetOrAdd(a, DateTime.Now)).TotalSeconds > RESET_ADAPTER_SECONDS)
                        {
                            Serilog.Log.Information("Resetting adapter - no scans seen: " + a.Name);
                            a.Close();
                            a.Open(ports);
                            lastScan[a] = DateTime.Now;
                        }

                        if (a.IsOpen && !a.IsScanning)
                        {
                            a.StartScanning();
                        }
                    }

                    Thread.Sleep(500);
                }
                catch (ThreadInterruptedException)
                {
                    // Only an interrupt ends the loop. Any other exception is logged and the loop
                    // carries on.
                    break;
                }
                catch (Exception ex)
                {
                    Serilog.Log.Error(ex, "Error in BLEController.Run()");
                }
            }
        }

        /// <summary>
        /// Runs on the adapter's callback. Exceptions are logged here, so one bad advertisement
        /// never propagates into the adapter.
        /// </summary>
        private void ProcessScan(object sender, BLEScanData i)
        {
            try
            {
                var adapter = sender as IBLEAdapter;
                if (adapter != null)
                {
                    lastScan[adapter] = i.Time;
                }
                GKScanData? scan = null;
                string name = i.Name;
                // Advertisements without a name fall back to the name last seen at the address.
                if (string.IsNullOrEmpty(name))
                {
                    nameMap.TryGetValue(i.Address, out name);
                }
                else
                {
                    nameMap[i.Address] = name;
                }
                if (name == "GKChain" || name == "Halberd" || name == "GKBadge")
                {
                    var type = (name == "GKChain" ? DeviceType.GKChain : (name == "GKBadge" ? DeviceType.GKBadge : DeviceType.Halberd));
                    // The version is the second manufacturer byte minus 100, or -1 with fewer than
                    // two bytes. For example, byte 250 gives 150 and byte 251 gives 151.
                    int ver = (i.ManufacturerData != null && i.ManufacturerData.Length >= 2) ? (i.ManufacturerData[1] - 100) : -1;

                    // 150 and 147 are the 4-byte format: [2] is the button and [3] is motion. The
                    // battery comes from a connection read, not the advertisement.
                    if (ver == 150 || ver == 147)
                    {
                        if (i.ManufacturerData.Length == 4)
                        {
                            // Seeded with time zero and battery -1, so the first qualifying scan
                            // triggers a read and Battery stays -1 until one succeeds.
                            batteryReadings.TryAdd(i.Address, (new DateTime(0), -1));
                            // Battery reads happen only on TIAdapter, at most once a day per
                            // address and only for close tokens. The connection is made inside
                            // this scan callback, which does not return until Connect does. A
                            // failed read keeps the old time, so the next close scan retries.
                            if (sender is TIAdapter ti)
                            {
                                if ((i.Time - batteryReadings[i.Address].time).TotalDays >= 1 && i.RSSI > BATTERY_READ_THRESH)
                                {
                                    var d = ti.Connect(i.Address, 6000, false);
                                    if (d != null)
                                    {
                                        var gk = new GKBLEDevice(d);
                                        var battLevel = gk.ReadBattery();
                                        if (battLevel != null)
                                        {
                                            batteryReadings[i.Address] = (i.Time, battLevel.Value);
                                        }
                                        d.Disconnect();
                                    }
                                }
                            }
                            scan = new GKScanData()
                            {
                                Time = i.Time,
                                DeviceType = type,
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
                        // 12-byte format: [4] battery, [5] advertising mode, [6..7] counter,
                        // [8..11] one-time code, both read big-endian.
                        if (i.ManufacturerData.Length == 12)
                        {
                            scan = new GKScanData()
                            {
                                Time = i.Time,
                                DeviceType = type,
                                DeviceID = i.Address.ToString(),
                                RSSI = i.RSSI,
                                FirmwareVersion = ver,
                                Button = i.ManufacturerData[2],
                                Motion = i.ManufacturerData[3],
                                Battery = i.ManufacturerData[4],
                                AdvMode = i.ManufacturerData[5],
                                Count = BitConverter.ToUInt16(new byte[] { i.ManufacturerData[7], i.ManufacturerData[6] }, 0),
                                OTP = BitConverter.ToUInt32(new byte[] { i.ManufacturerData[11], i.ManufacturerData[10], i.ManufacturerData[9], i.ManufacturerData[8] }, 0)
                            };
                        }
                    }
                }
                else if (i.ServiceUUID != null && i.ServiceUUID.Length == 12 && i.ServiceUUID[3] == IOS_MAGIC && i.ServiceUUID[2] == 1)
                {
                    // iOS app layout in the 12-byte service UUID: [0] battery, [1] button, [2]
                    // format 1, [3] 0x18. The ID is [4..11] read as a 64-bit number, in decimal.
                    scan = new GKScanData()
                    {
                        Time = i.Time,
                        DeviceType = DeviceType.IPhone,
                        DeviceID = BitConverter.ToUInt64(i.ServiceUUID, 4).ToString(),
                        RSSI = i.RSSI,
                        FirmwareVersion = i.ServiceUUID[2],
                        Button = i.ServiceUUID[1],
                        Motion = 0,
                        Battery = i.ServiceUUID[0]
                    };
                }
                else if (i.ManufacturerData != null && i.ManufacturerData.Length == 12 && i.ManufacturerData[0] == ANDROID_MAGIC && i.ManufacturerData[1] == 1)
                {
                    // Android app layout in 12 manufacturer bytes: [0] 0x17, [1] format 1, [2]
                    // button, [3] battery. The ID is [4..11] read as a 64-bit number, in decimal.
                    scan = new GKScanData()
                    {
                        Time = i.Time,
                        DeviceType = DeviceType.Android,
                        DeviceID = BitConverter.ToUInt64(i.ManufacturerData, 4).ToString(),
                        RSSI = i.RSSI,
                        FirmwareVersion = i.ManufacturerData[1],
                        Button = i.ManufacturerData[2],
                        Motion = 0,
                        Battery = i.ManufacturerData[3]
                    };
                }

                if (scan != null)
                {
                    var s = scan.Value;
                    // Stored before the event is raised, so a handler can act on this ID at once.
                    // Phone IDs come from the payload, so the map follows the latest address seen
                    // for that ID.
                    idAddressMap[s.DeviceID] = (s.DeviceType, i.Address, adapter);
                    lastScans[s.DeviceID] = s;
                    if (TrackedDevice != null && s.DeviceID == TrackedDevice)
                    {
                        this.TrackedDeviceUpdated?.Invoke(sender, s);
                    }
                    else
                    {
                        this.ScanReceived?.Invoke(sender, s);
                    }
                }
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "Error in BLEController.ProcessScan()");
            }
        }
    }
}
