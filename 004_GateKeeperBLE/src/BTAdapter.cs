/*
 * Drives a BLE dongle over a serial port. It finds a port whose device id matches SELECTOR, opens
 * it, feeds incoming bytes to an EventParser and sends a fixed GAP setup sequence, then offers
 * scanning and connecting as request/response exchanges. Each command is sent with serial.SendCmd
 * and its events are collected with GetRsp from the shared parser while serialLock is held, so two
 * exchanges never interleave. The object lock guards start, stop, connect and the hot-plug
 * handlers that DeviceChangeNotifier raises, which open or drop the port when the dongle is
 * inserted or removed. Failures are reported through the Error event instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using GateKeeper.BLE.Serial;
using GateKeeper.BLE.BLEHci;
using static GateKeeper.BLE.BLEHci.GAPCmds;
using GateKeeper.BLE.BLEHci.GAPEvents;

namespace GateKeeper.BLE
{
    /// <summary>
    /// Scan returns an empty list and Connect returns null until Start has run and a dongle port is
    /// open.
    /// </summary>
    public class BTAdapter : IDisposable
    {
        public event EventHandler DongleConnected;
        public event EventHandler DongleDisconnected;
        public event EventHandler<Exception> Error;
        public event EventHandler<BTDevice> DeviceConnected;
        public event EventHandler<string> Debug;
        public bool IsStarted {
            get;
            private set;
        }
        /// <summary>
        /// serial is reset to null when opening or InitDongle fails, on Stop and on unplugging, so
        /// this reflects whether a set-up port is in use.
        /// </summary>
        public bool IsDongleConnected {
            get { return serial != null; }
        }
        public string COMPort {
            get {
                if (serial != null)
                    return serial.PortName;
                return null;
            }
        }

        private readonly DeviceChangeNotifier deviceChange = new DeviceChangeNotifier();
        /// <summary>
        /// Compares a candidate device id exactly against one VID/PID string; DeviceChangeNotifier
        /// filters its hot-plug events with the same id.
        /// </summary>
        private readonly PortDetector.VID_PID_Selector SELECTOR = (n => n == "USB\\\\VID_0451&PID_16AA");
        /// <summary>
        /// Internal together with serialLock and parser; any sender should hold serialLock across
        /// SendCmd and GetRsp, as Connect and Scan do, so the responses belong to the command just
        /// sent.
        /// </summary>
        internal SolidSerialPort serial;
        internal object serialLock = new Object();
        internal EventParser parser;

        public BTAdapter()
        {
            // Handlers are attached here, but no hot-plug events arrive until Start calls
            // deviceChange.Start.
            deviceChange.DeviceInserted += deviceChange_DeviceInserted;
            deviceChange.DeviceRemoved += deviceChange_DeviceRemoved;
        }

        public void Start()
        {
            try
            {
                lock (this)
                {
                    if (!IsStarted)
                    {
                        // With no dongle present ConnectSerial leaves serial null, yet the adapter
                        // still counts as started, and a later insertion connects through
                        // deviceChange_DeviceInserted.
                        ConnectSerial();
                        deviceChange.Start();
                        IsStarted = true;
                    }
                }
            }
            catch (Exception e)
            {
                HandleError(e);
            }
        }

        public void Stop()
        {
            try
            {
                lock (this)
                {
                    if (IsStarted)
                    {
                        // The hot-plug handlers do not check IsStarted, so the watchers are
                        // stopped before the port is closed.
                        deviceChange.Stop();
                        DisconnectSerial();
                        IsStarted = false;
                    }
                }
            }
            catch (Exception e)
            {
                HandleError(e);
            }
        }

        public void Dispose()
        {
            Stop();
        }

        /// <summary>
        /// Returns a BTDevice bound to the connection handle the dongle reports, or null when the
        /// adapter is not started, no port is open, no successful GAP_EstablishLink event arrives,
        /// or an exception occurs.
        /// </summary>
        public BTDevice Connect(BTAddress address)
        {
            try
            {
                lock (this)
                {
                    if (!IsStarted || !IsDongleConnected) return null;

                    // Connect
                    try
                    {
                        var cmd = new GAP_EstablishLinkRequest()
                        {
                            addrTypePeer = GAP_AddrType.Static,
                            peerAddr = address.AddressBytes,
                            whiteList = GAP_EnableDisable.Disable,
                        };
                        var responses = default(List<HCIEvent>);
                        lock (serialLock) {
                            serial.SendCmd(cmd);
                            responses = cmd.GetRsp(parser);
                        }
                        // The query is lazy and runs in the foreach: it keeps HCI_LE_ExtEvent
                        // events, re-parses their payload and keeps those whose inner opcode is
                        // GAP_EstablishLink.
                        var conn = from n in responses
                                   where n.EventCode == HCIEvtCode.HCI_LE_ExtEvent
                                   select new HCI_LE_ExtEvent(n._data) into n
                                   where n.Event == HCIEvtOpCode.GAP_EstablishLink
                                   select new GAP_EstablishLink(n._data);
                        foreach (GAP_EstablishLink res in conn)
                            if (res.Status == 0x00)
                            {
                                var device = new BTDevice(this, address, res.ConnHandle);
                                DeviceConnected?.Invoke(this, device);
                                return device;
                            }
                    }
                    catch (IOException e)
                    {
                        HandleError(e);
                    }

                    // Terminate a connection without a ConnHandle
                    try
                    {
                        // Reached when no event reported success or the request threw IOException,
                        // which is reported and then still falls through to this terminate and the
                        // null return.
                        var cmd = new GAP_TerminateLinkRequest()
                        {
                            termReason = HCIExt_StatusCodes.HCI_ERR_REMOTE_USER_TERM_CONN,
                            connHandle = 0xffff,
                        };
                        lock (serialLock) {
                            serial.SendCmd(cmd);
                            cmd.GetRsp(parser);
                        }
                    }
                    catch (IOException e)
                    {
                        HandleError(e);
                    }
                    return null;
                }
            }
            catch (Exception e)
            {
                HandleError(e);
                return null;
            }
        }

        /// <summary>
        /// Performs one discovery with activeScan disabled and mode All and returns one
        /// BTScanResult per GAP_DeviceInformation event. Returns an empty list when not started,
        /// without a port or on any exception.
        /// </summary>
        public List<BTScanResult> Scan()
        {
            var ret = new List<BTScanResult>();

            try
            {
                if (IsStarted && IsDongleConnected)
                {
                    IEnumerable<GAP_DeviceInformation> scanRes = null;
                    var cmd = new GAP_DeviceDiscoveryRequest() {
                        activeScan = GAP_EnableDisable.Disable,
                        mode = GAP_DiscoveryMode.All,
                        whiteList = GAP_EnableDisable.Disable,
                    };
                    var responses = default(List<HCIEvent>);
                    lock (serialLock) {
                        serial.SendCmd(cmd);
                        responses = cmd.GetRsp(parser);
                    }
                    // A null response list leaves scanRes null and the result empty.
                    if (responses != null) {
                        scanRes = from n in responses
                                  where n.EventCode == HCIEvtCode.HCI_LE_ExtEvent
                                  select new HCI_LE_ExtEvent(n._data) into n
                                  where n.Event == HCIEvtOpCode.GAP_DeviceInformation
                                  select new GAP_DeviceInformation(n._data);
                    }
                    if (scanRes != null)
                    {
                        foreach (var device in scanRes)
                        {
                            // Time is taken here, when the lazy query is enumerated after GetRsp
                            // returned, not when the dongle reported the device.
                            ret.Add(new BTScanResult()
                            {
                                Time = DateTime.Now,
                                Address = new BTAddress(device.DevAddr),
                                Name = device.Name,
                                RSSI = device.Rssi,
                            });
                        }
                    }
                }
            }
            catch (Exception e)
            {
                HandleError(e);
            }

            return ret;
        }

        /// <summary>
        /// Runs the given number of scans one after another and returns all their results.
        /// </summary>
        public List<BTScanResult> Scan(uint iterations)
        {
            var ret = new List<BTScanResult>();
            // Each pass calls Scan, which catches its own errors, so a failing pass adds nothing
            // and the loop goes on; iterations 0 gives an empty list.
            for (uint i = 0; i < iterations; i++)
                ret.AddRange(Scan());
            return ret;
        }

        /// <summary>
        /// Tries the candidate ports in the order PortDetector returns them and keeps the first
        /// that opens and passes InitDongle without IOException; other exceptions propagate to the
        /// caller. Does nothing when a port is already open, and leaves serial null when no port
        /// works.
        /// </summary>
        private void ConnectSerial()
        {
            if (serial != null) return;
            var ports = PortDetector.DetectCandidatePorts(SELECTOR);
            if (ports != null && ports.Count > 0)
            {
                foreach (var port in ports)
                {
                    try
                    {
                        var portCfg = new SerialPortConfig(port, 57600, 8, StopBits.One, Parity.None, false, false);
                        serial = new SolidSerialPort(portCfg);
                        serial.ReadTimeout = 4000;
                        serial.WriteTimeout = 1500;
                    }
                    catch (IOException) { serial = null; continue; }
                    // A fresh parser per port, so bytes from a port that failed never reach the
                    // next one.
                    parser = new EventParser();
                    // Must be attached before InitDongle, since the replies InitDongle waits for
                    // reach the parser only through this handler.
                    serial.DataReceived += delegate
                    {
                        try
                        {
                            // Fields are copied to locals because DisconnectSerial can null them
                            // from another thread; the handler then returns early or finishes on
                            // the old objects.
                            var s = serial;
                            var p = parser;
                            if (s == null || p == null) return;
                            if (s._port.BytesToRead > 0)
                            {
                                // Reads at most 512 bytes per event and enqueues a copy trimmed to
                                // the count actually read, so reading 20 bytes enqueues a 20-byte
                                // array.
                                var buf = new Byte[512];
                                var count = s.Read(buf,0,buf.Length);
                                var data = new Byte[count];
                                Array.Copy(buf, data, count);
                                p.EnqueueData(data);
                            }
                        }
                        catch (IOException) { }                        
                    };
                    try {
                        InitDongle();
                    }
					catch(IOException) {
                        // Both objects are released before the next candidate is tried, so a port
                        // that failed setup never remains in serial.
                        serial.Dispose();
                        serial = null;
                        parser.Dispose();
                        parser = null;
						continue;
					}
                    // Raised once for the port that succeeded; break ends the search there.
                    if (DongleConnected != null)
                        DongleConnected(this, null);
                    break;
                }
            }
        }

        private void DisconnectSerial()
        {
            // Raises DongleDisconnected only when a port was actually open.
            if (serial == null) return;
            serial.Dispose();
            serial = null;
            parser.Dispose();
            parser = null;
            if (DongleDisconnected != null)
                DongleDisconnected(this, null);
        }

        /// <summary>
        /// Re-detects the candidate ports and disconnects only when the open port is no longer
        /// among them, so removing another matching device keeps the current connection.
        /// </summary>
        private void deviceChange_DeviceRemoved(object sender, EventArgs e)
        {
            lock (this)
            {
                if (serial != null && !PortDetector.DetectCandidatePorts(SELECTOR).Contains(serial.PortName))
                    DisconnectSerial();
            }
        }

        /// <summary>
        /// Connects only when no port is open; unlike Start it does not check IsStarted.
        /// </summary>
        private void deviceChange_DeviceInserted(object sender, EventArgs e)
        {
            lock (this)
            {
                if (serial == null)
                    ConnectSerial();
            }
        }

        /// <summary>
        /// Sends six commands in order, each waiting for its response before the next: device init
        /// as central with up to 8 scan responses, a terminate for handle 0xffff, then four
        /// GAP_SetParam values. An IOException ends the sequence, and ConnectSerial then drops this
        /// port. Runs without serialLock, while ConnectSerial is still choosing the port.
        /// </summary>
        private void InitDongle()
        {
            // GAP_DeviceInit
            var cmd = new GAP_DeviceInit()
            {
                maxScanResponses = 8,
                profileRole = GAP_Profile.Central,
            };
            serial.SendCmd(cmd);
            cmd.GetRsp(parser);
            // GAP_TerminateLinkRequest - Terminate a connection without a ConnHandle
            {
                var cmdt = new GAP_TerminateLinkRequest()
                {
                    termReason = HCIExt_StatusCodes.HCI_ERR_REMOTE_USER_TERM_CONN,
                    connHandle = 0xffff,
                };
                serial.SendCmd(cmdt);
                cmdt.GetRsp(parser);
            }
            // GAP_SetParam// TGAP_GEN_DISC_SCAN, 800
            {
                var cmdt = new GAP_SetParam()
                {
                    paramId = GAP_ParamId.TGAP_GEN_DISC_SCAN,
                    paramValue = 800,
                };
                serial.SendCmd(cmdt);
                cmdt.GetRsp(parser);
            }
            // GAP_SetParam// TGAP_GEN_DISC_SCAN_INT, 600
            {
                var cmdt = new GAP_SetParam()
                {
                    paramId = GAP_ParamId.TGAP_GEN_DISC_SCAN_INT,
                    paramValue = 600,
                };
                serial.SendCmd(cmdt);
                cmdt.GetRsp(parser);
            }
            // GAP_SetParam// TGAP_GEN_DISC_SCAN_WIND, 590
            {
                var cmdt = new GAP_SetParam()
                {
                    paramId = GAP_ParamId.TGAP_GEN_DISC_SCAN_WIND,
                    paramValue = 590,
                };
                serial.SendCmd(cmdt);
                cmdt.GetRsp(parser);
            }
            // GAP_SetParam// TGAP_CONN_EST_SUPERV_TIMEOUT, 500
            {
                var cmdt = new GAP_SetParam()
                {
                    paramId = GAP_ParamId.TGAP_CONN_EST_SUPERV_TIMEOUT,
                    paramValue = 500,
                };
                serial.SendCmd(cmdt);
                cmdt.GetRsp(parser);
            }
        }

        /// <summary>
        /// With no Error subscriber, exceptions are dropped silently, since Start, Stop, Connect
        /// and Scan catch them and route them here.
        /// </summary>
        internal void HandleError(Exception e)
        {
            if (Error != null)
                Error(this, e);
        }

        /// <summary>
        /// Internal so other classes in the assembly can report through this adapter's Debug event.
        /// </summary>
        internal void HandleDebug(string msg)
        {
            if (Debug != null)
                Debug(this, msg);
        }
    }
}
