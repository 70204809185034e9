/*
 * Drives a TI BLE dongle over a serial port as a central device that scans, connects, reads and
 * writes characteristics and receives notifications. Open tries each candidate port and keeps the
 * first one where InitDongle gets a successful reply. Serial_DataReceived runs on the port's
 * receive callback and parses incoming bytes into events. It handles link terminations, scan
 * reports, link establishment and notifications itself and queues every other event for
 * SendGAPCommand and the wait helpers. Each command/reply exchange holds a lock on serial, and
 * Scan and Connect also share scanConnectLock so they never overlap.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Reflection;
using System.Threading;
using log4net;

// ReSharper disable InconsistentNaming

namespace GateKeeper.BLE.TI
{

    /// <summary>
    /// Adapter for the TI dongle; Dispose only calls Close, so the object can be reopened later
    /// with Open.
    /// </summary>
    internal class TIAdapter : IBTAdapter, IDisposable
    {
        #region Properties

        public bool IsOpen
        {
            // Reports on whatever SolidSerialPort instance serial holds now; Open and the send
            // helpers replace that instance, so the value can change after a failed write.
            get { return serial.IsOpen; }
        }

        /// <summary>
        /// Set by Scan once discovery starts, cleared by Serial_DataReceived on
        /// GAP_DeviceDiscoveryDone and at the end of Scan; the scan loop stops when it turns false.
        /// </summary>
        public bool IsScanning { get; private set; }
        /// <summary>
        /// True only while Connect runs, from taking scanConnectLock until each of its return
        /// paths.
        /// </summary>
        public bool IsConnecting { get; private set; }

        public BTAdapterType AdapterType
        {
            get { return BTAdapterType.TI; }
        }

        public IEnumerable<IBTDevice> ConnectedDevices
        {
            get
            {
                lock (connected)
                {
                    // Returns a copy taken under the lock, so callers can enumerate it while the
                    // receive callback removes devices from the live dictionary.
                    return new List<IBTDevice>(connected.Values);
                }
            }
        }

        #endregion

        #region Fields

        /// <summary>
        /// Also serves as the lock object that keeps one command/reply exchange at a time; since
        /// Open and the error paths assign a new instance, each lock is taken on the instance
        /// current at that moment.
        /// </summary>
        private SolidSerialPort serial = new SolidSerialPort();
        /// <summary>
        /// Holds bytes of packets split across reads between callbacks; Open replaces it so
        /// leftover bytes from an earlier port are not parsed with the new stream.
        /// </summary>
        private CommParser parser = new CommParser();

        /// <summary>
        /// Keyed by the connection handle reported in GAP_EstablishLink; Connect adds entries,
        /// RemoveDevice deletes them, and the notification path reads them, each under lock
        /// (connected).
        /// </summary>
        private Dictionary<ushort, TIDevice> connected = new Dictionary<ushort, TIDevice>();

        /// <summary>
        /// Signal and queue for events the receive callback does not handle itself. One
        /// AutoResetEvent set can stand for several queued events, so every reader drains the queue
        /// after each wake.
        /// </summary>
        private AutoResetEvent inboundResetEvent = new AutoResetEvent(false);
        private ConcurrentQueue<HCIEvent> inboundEvents = new ConcurrentQueue<HCIEvent>();

        /// <summary>
        /// Scan reports from the receive callback; the event is also set on GAP_DeviceDiscoveryDone
        /// and on failed reports, so a wake does not always mean the queue has an item.
        /// </summary>
        private AutoResetEvent deviceInformationResetEvent = new AutoResetEvent(false);
        private ConcurrentQueue<GAP_DeviceInformation> deviceInformation = new ConcurrentQueue<GAP_DeviceInformation>();

        /// <summary>
        /// Latest GAP_EstablishLink event, overwritten by each new one; Connect waits on the reset
        /// event and then parses this field.
        /// </summary>
        private AutoResetEvent establishLinkResetEvent = new AutoResetEvent(false);
        private HCIEvent establishLinkEvent = new HCIEvent();

        /// <summary>
        /// Held by Scan and Connect for their whole run, so a scan and a connect never run at the
        /// same time.
        /// </summary>
        private object scanConnectLock = new object();

        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        #endregion

        #region IDisposable

        /// <summary>
        /// Makes the adapter usable in a using block; all cleanup is done in Close.
        /// </summary>
        public void Dispose()
        {
            Close();
        }

        #endregion

        #region IBTAdapter

        #region Close

        /// <summary>
        /// Cancels any scan and sends a terminate-all before closing, because both commands need
        /// the port open. Devices are marked disconnected and cleared even when closing throws,
        /// since that block is outside the try.
        /// </summary>
        public void Close()
        {
            try
            {
                log.Debug("TIAdapter.Close()");
                if (serial.IsOpen)
                {
                    CancelScan();
                    DisconnectAll();
                    lock (serial)
                    {
                        serial.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error("TIAdapter.Close()", ex);
            }

            // Sets IsConnected on every TIDevice first so callers that still hold one can see the
            // link is gone.
            lock (connected)
            {
                foreach (var device in connected)
                {
                    device.Value.IsConnected = false;
                }
                connected.Clear();
            }
        }

        #endregion

        #region Open

        /// <summary>
        /// Returns false when the port is already open, when no candidate port is found, when no
        /// port answers InitDongle, or on any exception. It returns true only after a port has been
        /// opened and initialised.
        /// </summary>
        public bool Open()
        {
            log.Debug("TIAdapater.Open()");
            try
            {
                // If the port is open, return false. We don't need to open it again!
                if (serial.IsOpen)
                    return false;

                // Find all the ports that match our requirement
                List<string> ports = PortDetector.DetectCandidatePorts(PortDetector.VID_PID_Selector.TI_CC2540);

                // If we found any ports
                if (ports != null && ports.Count > 0)
                {
                    // Mark all devices as disconnected. We are about to open the serial port and re-scan the devices...
                    lock (connected)
                    {
                        // Devices from the previous session are flagged here because the
                        // dictionary is replaced just below, and their entries would not be
                        // reachable afterwards.
                        foreach (var device in connected)
                        {
                            device.Value.IsConnected = false;
                        }
                    }

                    // Setup some system variables.
                    parser = new CommParser();
                    // Fresh queues and events make sure no event or signal left over from an
                    // earlier session is taken as a reply during InitDongle.
                    connected = new Dictionary<ushort, TIDevice>();
                    inboundResetEvent = new AutoResetEvent(false);
                    inboundEvents = new ConcurrentQueue<HCIEvent>();
                    deviceInformationResetEvent = new AutoResetEvent(false);
                    deviceInformation = new ConcurrentQueue<GAP_DeviceInformation>();
                    establishLinkResetEvent = new AutoResetEvent(false);
                    establishLinkEvent = new HCIEvent();
                    // Clears flags that a scan or connect interrupted by a lost port may have left
                    // set.
                    IsScanning = false;
                    IsConnecting = false;

                    // Loop through all found ports
                    foreach (var port in ports)
                    {
                        // Configure the serial port
                        var config = new SerialPortConfig(
                            port, 57600, 8, StopBits.One, Parity.None,
                            false, false);

                        // Try to open the serial port
                        try
                        {
                            // Read and write timeouts are in milliseconds. If the constructor
                            // throws IOException, the loop goes on to the next candidate port.
                            serial = new SolidSerialPort(config)
                            {
                                ReadTimeout = 4000,
                                WriteTimeout = 1500
                            };
                        }
                        catch (System.IO.IOException e)
                        {
                            // A port that cannot be opened is only logged, not treated as an error
                            // for the whole Open.
                            log.Debug("TIAdapter.Open() - could not open serial port", e);
                            continue;
                        }
                        // The handler has to be attached before InitDongle, because command
                        // replies reach SendGAPCommand only through Serial_DataReceived.
                        serial.DataReceived += Serial_DataReceived;

                        // If we can init the serial port...
                        if (InitDongle())
                        {
                            log.Debug(String.Format("TIAdapter.Open() - found port: {0}", port));
                            // The first port that answers wins; the remaining candidates are not
                            // tried.
                            return true;
                        }

                        // Some other serial port
                        serial.DataReceived -= Serial_DataReceived;
                        // Detaching and disposing before the next try keeps this port's bytes out
                        // of the shared parser and queues.
                        serial.Dispose();
                        log.Debug(String.Format("TIAdapter.Open() - could not communicate with port: {0}", port));
                    }

                    // Reached when every candidate port failed to open or did not answer
                    // GAP_DeviceInit.
                    log.Debug("TIAdapter.Open() - could not find valid serial device");
                    return false;
                }
            }
            catch (Exception e)
            {
                log.Error("TIAdapter.Open()", e);
            }
            // Also reached when the port list is null or empty.
            return false;
        }

        #endregion

        #region DisconnectAll

        /// <summary>
        /// Sends one terminate request with the fixed handle 0xFFFF instead of one request per
        /// device. Entries leave connected only when GAP_TerminateLink events come back through the
        /// receive callback, and a failed request is only logged.
        /// </summary>
        public void DisconnectAll()
        {
            log.Debug("TIAdapter.DisconnectAll()");
            if (serial.IsOpen)
            {
                lock (serial)
                {
                    // The 500 ms timeout covers waiting for the command status only, not for the
                    // links to actually drop.
                    var response = SendGAPCommand(500, new GAP_TerminateLinkRequest
                    {
                        TerminationReason = HCIExt_StatusCodes.HCI_ERR_REMOTE_USER_TERM_CONN,
                        ConnectionHandle = 0xFFFF
                    });
                    if (response == null || response.Status != HCI_StatusCodes.SUCCESS)
                    {
                        log.Debug("TIAdapter.DisconnectAll() - GAP_TerminateLinkRequest failed");
                    }
                }
            }
        }

        #endregion

        #region Connect/CancelConnect

        /// <summary>
        /// Works in two phases: the establish-link request and its status run under the serial
        /// lock, then the wait for the GAP_EstablishLink event runs outside it, so CancelConnect
        /// and other commands can use the port meanwhile. A timeout of -1 makes WaitOne wait
        /// without limit. Returns the new TIDevice, or null on any failure or timeout.
        /// </summary>
        public IBTDevice Connect(BTAddress address, int timeout = -1)
        {
            log.Debug(string.Format("TIAdapter.Connect({0}, {1})", address, timeout));

            // If we cannot write to the port. Return.
            if (!serial.IsOpen)
                return null;

            // Lock the scan helper. We can only have one Connect/Scan happening at a time!
            lock (scanConnectLock)
            {
                // Mark us as connecting
                IsConnecting = true;

                // Lock the serial port so only this conenct hijacks the port. No other functions will be able to read or write
                lock (serial)
                {
                    // Re-initialize wait event
                    establishLinkResetEvent.Reset();

                    // Initial the Establish Link command
                    var response = SendGAPCommand(500, new GAP_EstablishLinkRequest
                    {
                        AddrTypePeer = GAP_AddrType.Static,
                        PeerAddr = address.AddressBytes,
                        WhiteList = GAP_EnableDisable.Disable
                    });

                    // If return is null or bad status...
                    if (response == null || response.Status != HCI_StatusCodes.SUCCESS)
                    {
                        // A rejected or unanswered request returns before any wait, so no
                        // GAP_EstablishLink event is expected.
                        log.Debug(string.Format("TIAdapter.Connect({0}, {1})", address, timeout) +
                                  " - GAP_EstablishLinkRequest failed");

                        // Mark the fact that we are done connecting
                        IsConnecting = false;

                        return null;
                    }
                }

                // Wait for other side to answer the connect call. If it answers
                if (establishLinkResetEvent.WaitOne(timeout) && establishLinkEvent != null)
                {
                    // Parsed here and not in the callback, so only Connect decides what a link
                    // event means.
                    var result = new GAP_EstablishLink(establishLinkEvent.Data);

                    // If the status is good and the address matches...
                    if (result.Status == HCI_StatusCodes.SUCCESS && new BTAddress(result.DevAddr) == address)
                    {
                        // Create our new TIDevice object and add it to the Connected Devices list.
                        var device = new TIDevice(this, address, result.ConnHandle);
                        lock (connected)
                        {
                            // Dictionary.Add throws if this handle is already a key.
                            connected.Add(result.ConnHandle, device);
                        }

                        // Mark the fact that we are done connecting
                        IsConnecting = false;

                        return device;
                    }

                    // Reached for a failed status or an address mismatch, and then returns null
                    // below.
                    log.Debug(string.Format("TIAdapter.Connect({0}, {1})", address, timeout) +
                                  " - GAP_EstablishLink failed");
                }

                // If we did not get a connect response. Send some termination packets to the device.
                else
                {
                    // Reset our event because the connection was canceled.
                    establishLinkResetEvent.Reset();

                    log.Debug(string.Format("TIAdapter.Connect({0}, {1})", address, timeout) +
                              " - GAP_EstablishLink timeout");

                    lock (serial)
                    {
                        // Send termination message blindly.
                        var response = SendGAPCommand(500, new GAP_TerminateLinkRequest
                        {
                            TerminationReason = HCIExt_StatusCodes.HCI_ERR_REMOTE_USER_TERM_CONN,
                            ConnectionHandle = 0xFFFE
                        });
                        if (response == null || response.Status != HCI_StatusCodes.SUCCESS)
                        {
                            // A failed terminate is only logged; Connect still waits below and
                            // returns null.
                            log.Debug(string.Format("TIAdapter.Connect({0}, {1})", address, timeout) +
                                      " - GAP_TerminateLinkRequest failed");
                        }
                    }

                    // Wait here until we receive a connect event from the devices...
                    establishLinkResetEvent.WaitOne(7000);
                    // At this point, the device connection is dead. We will not receive connection.
                }

                // Mark the fact that we are done connecting
                IsConnecting = false;

                // Every failure path ends here with IsConnecting cleared.
                return null;
            }
        }

        /// <summary>
        /// Meant to be called from another thread while Connect waits, because Connect does not
        /// hold the serial lock during its wait. Any GAP_EstablishLink event that follows wakes
        /// Connect, which returns null unless the event reports success for the requested address.
        /// </summary>
        public void CancelConnect()
        {
            log.Debug("TIAdapater.CancelConnect()");

            // If we can communicate to the port...
            if (serial.IsOpen)
            {
                // Grab a lock on the port. We do not want other commands to interfere with our GAP terminate request
                lock (serial)
                {
                    // Sends the fixed handle 0xFFFE instead of a connection handle; a failed
                    // status is only logged.
                    GAP_HCI_ExtentionCommandStatus response = SendGAPCommand(500, new GAP_TerminateLinkRequest
                    {
                        TerminationReason = HCIExt_StatusCodes.HCI_ERR_REMOTE_USER_TERM_CONN,
                        ConnectionHandle = 0xFFFE
                    });
                    if (response == null || response.Status != HCI_StatusCodes.SUCCESS)
                    {
                        log.Debug("TIAdapater.CancelConnect() - GAP_TerminateLinkRequest failed");
                    }
                }
            }
        }

        #endregion

        #region Scan/CancelScan

        /// <summary>
        /// Iterator: nothing is sent until the caller starts enumerating. scanConnectLock stays
        /// held while the caller consumes results, so a Connect on another thread blocks until the
        /// enumeration ends or is disposed. Results stream in as reports arrive.
        /// </summary>
        public IEnumerable<BTScanResult> Scan()
        {
            log.Debug("TIAdapater.Scan()");

            // If we cannot communicate with the port. Return no device information.
            if (!serial.IsOpen)
                yield break;

            // Lock on the scan/connect helper so we cannot scan/connect at the same time
            lock (scanConnectLock)
            {
                // Send off the scan command. We want all devices.
                lock (serial)
                {
                    // Active discovery of all devices with no white list, so scan responses are
                    // requested and every advertiser is reported.
                    GAP_HCI_ExtentionCommandStatus response = SendGAPCommand(500, new GAP_DeviceDiscoveryRequest
                    {
                        ActiveScan = GAP_EnableDisable.Enable,
                        Mode = GAP_DiscoveryMode.All,
                        WhiteList = GAP_EnableDisable.Disable
                    });

                    // If the command failed...
                    if (response != null && response.Status != 0)
                    {
                        log.Debug("TIAdapater.CancelConnect() - GAP_DeviceDiscoveryRequest failed\n" + response.ToString());

                        // This is a glitch in the TI CC2540 device. Sometimes it returns that a scan is in progress, even when there was not a command sent to it.
                        if (response.Status == HCI_StatusCodes.bleAlreadyInRequestedMode)
                            IsScanning = true;
                        yield break;
                    }

                    // Mark the fact that we are scanning for devices.
                    IsScanning = true;
                }

                // While we are scanning
                while (IsScanning && IsOpen && deviceInformationResetEvent.WaitOne(5000))
                {
                    // If we have devices to return...
                    GAP_DeviceInformation di;
                    // A wake can come with an empty queue, for example from DiscoveryDone or a
                    // failed report; continue rechecks IsScanning.
                    if (!deviceInformation.TryDequeue(out di)) continue;
                    // One signal can cover several queued reports, so all of them are drained
                    // before waiting again.
                    do
                    {
                        // Format default manu information
                        ushort manufacturerId = 0;

                        // If we have manufacturer info...
                        if (di.ManuSpecificData != null && di.ManuSpecificData.Length > 2)
                        {
                            // Parse out the manufacturer ID and update the data.
                            manufacturerId = BitConverter.ToUInt16(di.ManuSpecificData, 0);
                            // The first two bytes become the ID and are cut from the data; on a
                            // little-endian host, bytes 0x4C 0x00 0x02 give ID 0x004C and data {
                            // 0x02 }.
                            di.ManuSpecificData = di.ManuSpecificData.Skip(2).ToArray();
                        }
                        var result = new BTScanResult
                        {
                            Time = DateTime.Now,
                            Address = new BTAddress(di.DevAddr),
                            RSSI = di.Rssi,
                            Data = di.Data,
                            TxPower = di.TxPower,
                            Name = di.Name,
                            ManufacturerID = manufacturerId,
                            ManufacturerData = di.ManuSpecificData
                        };
                        // Yield happens while scanConnectLock is held, but the serial lock has
                        // already been released, so other commands can run while the caller
                        // processes a result.
                        yield return result;
                    } while (deviceInformation.TryDequeue(out di));
                    di = null;
                }

                // If we are still scanning and the device is open, cancel the scan.
                if (IsScanning && IsOpen)
                    CancelScan();

                // We are done scanning
                IsScanning = false;
            }
        }

        /// <summary>
        /// Sends only the cancel command and leaves IsScanning alone; that flag is cleared by the
        /// GAP_DeviceDiscoveryDone event or at the end of Scan. A failed status is only logged.
        /// </summary>
        public void CancelScan()
        {
            log.Debug("TIAdapater.CancelScan()");

            // If we can communicate to the device...
            if (serial.IsOpen)
            {
                // Lock so no other threads can communicate with the port.
                lock (serial)
                {
                    GAP_HCI_ExtentionCommandStatus response = SendGAPCommand(500, new GAP_DeviceDiscoveryCancel());
                    if (response == null || response.Status != HCI_StatusCodes.SUCCESS)
                    {
                        log.Debug("TIAdapater.CancelScan() - GAP_DeviceDiscoveryCancel failed");
                    }
                }
            }
        }

        #endregion

        #region send/receive

        /// <summary>
        /// Writes a command without waiting for any reply; callers read the reply themselves, as
        /// ReadRSSI does with WaitResponse. A write error disposes the port and swaps in a new
        /// SolidSerialPort, so later IsOpen checks report on that object.
        /// </summary>
        private bool SendCommand(IHCISerializable command)
        {
            log.Debug("TIAdapater.SendCommand(...): " + command.ToString());
            if (!serial.IsOpen)
                return false;

            try
            {
                var cmdBytes = command.ToBytes();
                serial.Write(cmdBytes, 0, cmdBytes.Length);
                return true;
            }
            catch (Exception e)
            {
                log.Error("TIAdapter.SendCommand()", e);
                serial.Dispose();
                serial = new SolidSerialPort();
                return false;
            }
        }

        /// <summary>
        /// Writes the command, then returns the first GAP_HCI_ExtentionCommandStatus whose OpCode
        /// equals the command's OpCodeValue. Every other event taken off the queue meanwhile is
        /// discarded. The timeout applies to each wait, so each new signal restarts it: events
        /// arriving every 400 ms with a 500 ms timeout keep the loop going. Returns null on
        /// timeout, closed port or error.
        /// </summary>
        private GAP_HCI_ExtentionCommandStatus SendGAPCommand(int timeout, IHCISerializable command)
        {
            log.Debug("TIAdapater.SendGAPCommand(...): " + command.ToString());
            if (!serial.IsOpen)
                return null;

            try
            {
                var cmdBytes = command.ToBytes();
                serial.Write(cmdBytes, 0, cmdBytes.Length);

                // Events are read only after a signal.
                while (inboundResetEvent.WaitOne(timeout))
                {
                    HCIEvent evt;
                    while (inboundEvents.TryDequeue(out evt))
                    {
                        // Both event codes are accepted as carriers of vendor events, matching the
                        // routing in Serial_DataReceived.
                        if (evt.EventCode != HCIEvtCode.HCI_NumberOfCompletedPacketsEvent &&
                            evt.EventCode != HCIEvtCode.HCI_LE_ExtEvent) continue;
                        if (evt.Event != HCIEvtOpCode.GAP_HCI_ExtentionCommandStatus) continue;
                        var resp = new GAP_HCI_ExtentionCommandStatus(evt.Data);
                        // Matching the opcode keeps a status meant for an earlier command from
                        // being taken as this command's reply.
                        if (resp.OpCode != command.OpCodeValue) continue;
                        return resp;
                    }
                }
            }
            catch (ThreadAbortException)
            {
                throw;
            }
            catch (ThreadInterruptedException)
            {
                throw;
            }
            catch (Exception e)
            {
                // Any other error is treated as a lost port: the port is disposed and replaced,
                // which makes IsOpen follow the new instance.
                log.Error("TIAdapter.SendGAPCommand()", e);
                serial.Dispose();
                serial = new SolidSerialPort();
            }
            return null;
        }

        /// <summary>
        /// Waits for the first vendor event whose opcode is in opcodes. Events taken off the queue
        /// that do not match are discarded. Events already queued are read before waiting: a reply
        /// queued behind the one that ended the previous wait has no signal left of its own.
        /// </summary>
        private HCIEvent WaitGAPResponse(int timeout, params HCIEvtOpCode[] opcodes)
        {
            log.Debug(string.Format("TIAdapter.WaitGAPResponse({0}, {1})", timeout, opcodes));
            if (!serial.IsOpen)
                return null;

            try
            {
                while (!inboundEvents.IsEmpty || inboundResetEvent.WaitOne(timeout))
                {
                    HCIEvent evt;
                    while (inboundEvents.TryDequeue(out evt))
                    {
                        if (evt.EventCode != HCIEvtCode.HCI_NumberOfCompletedPacketsEvent &&
                            evt.EventCode != HCIEvtCode.HCI_LE_ExtEvent) continue;
                        // Several opcodes are accepted so one call can return either the expected
                        // reply or an ATT_ErrorRsp, which the callers check.
                        if (opcodes.Any(opcode => evt.Event == opcode))
                        {
                            return evt;
                        }
                    }
                }
            }
            catch (ThreadAbortException)
            {
                throw;
            }
            catch (ThreadInterruptedException)
            {
                throw;
            }
            catch (Exception e)
            {
                // Unlike SendGAPCommand, an error here is only logged; the port is left as it is.
                log.Error("TIAdapter.WaitGAPResponse()", e);
            }
            return null;
        }

        /// <summary>
        /// Matches on the HCI event code rather than on a vendor opcode, for replies to plain HCI
        /// commands such as Read RSSI. Events that do not match are discarded, and null is returned
        /// on timeout, closed port or error.
        /// </summary>
        private HCIEvent WaitResponse(int timeout, params HCIEvtCode[] evecodes)
        {
            log.Debug(string.Format("TIAdapter.WaitResponse({0}, {1})", timeout, evecodes));
            if (!serial.IsOpen)
                return null;

            try
            {
                while (inboundResetEvent.WaitOne(timeout))
                {
                    HCIEvent evt;
                    while (inboundEvents.TryDequeue(out evt))
                    {
                        // The lambda reads evt as it is at each call, which is the event just
                        // dequeued.
                        if (evecodes.Any(evecode => evt.EventCode == evecode))
                        {
                            return evt;
                        }
                    }
                }
            }
            catch (ThreadAbortException)
            {
                throw;
            }
            catch (ThreadInterruptedException)
            {
                throw;
            }
            catch (Exception e)
            {
                log.Error("TIAdapter.WaitResponse()", e);
            }
            return null;
        }

        /// <summary>
        /// A handle that is not in the dictionary is ignored, so repeated terminate events for the
        /// same handle are harmless.
        /// </summary>
        private void RemoveDevice(ushort handle)
        {
            log.Debug(string.Format("TIAdapter.RemoveDevice({0})", handle));
            lock (connected)
            {
                if (!connected.ContainsKey(handle))
                    return;
                // The flag is cleared before removal so holders of the TIDevice see the disconnect
                // even after it is gone from the dictionary.
                connected[handle].IsConnected = false;
                connected.Remove(handle);
            }
        }

        #endregion

        #endregion

        #region Helpers

        /// <summary>
        /// GAP_DeviceInit must succeed, or false is returned and Open tries the next port. After
        /// that DisconnectAll and the parameter settings run, and their failures are only logged.
        /// Nested locks on serial in DisconnectAll are allowed because Monitor locks can be
        /// re-entered by the same thread.
        /// </summary>
        private bool InitDongle()
        {
            log.Debug("TIAdapter.InitDongle()");

            // Lock the serial port so nothing can communicate with the port while we init it.
            lock (serial)
            {
                // Send the initialize command
                var response = SendGAPCommand(500, new GAP_DeviceInit
                {
                    MaxScanResponses = 16,
                    ProfileRole = GAP_Profile.Central
                });
                if (response == null || response.Status != HCI_StatusCodes.SUCCESS)
                {
                    log.Debug("TIAdapter.InitDongle() - GAP_DeviceInit failed");
                    return false;
                }

                // Disconnect existing connections
                DisconnectAll();

                // updated all the params
                response = SendGAPCommand(500, new GAP_SetParam
                {
                    ParamId = GAP_ParamId.TGAP_FILTER_ADV_REPORTS,
                    ParamValue = 0
                });
                if (response == null || response.Status != HCI_StatusCodes.SUCCESS)
                {
                    log.Debug("TIAdapter.InitDongle() - GAP_SetParam failed");
                }
                response = SendGAPCommand(500, new GAP_SetParam
                {
                    ParamId = GAP_ParamId.TGAP_GEN_DISC_SCAN,
                    ParamValue = 100
                });
                if (response == null || response.Status != HCI_StatusCodes.SUCCESS)
                {
                    log.Debug("TIAdapter.InitDongle() - GAP_SetParam failed");
                }
                response = SendGAPCommand(500, new GAP_SetParam
                {
                    ParamId = GAP_ParamId.TGAP_GEN_DISC_SCAN_INT,
                    ParamValue = 16
                });
                if (response == null || response.Status != HCI_StatusCodes.SUCCESS)
                {
                    log.Debug("TIAdapter.InitDongle() - GAP_SetParam failed");
                }
                response = SendGAPCommand(500, new GAP_SetParam
                {
                    ParamId = GAP_ParamId.TGAP_GEN_DISC_SCAN_WIND,
                    ParamValue = 16
                });
                if (response == null || response.Status != HCI_StatusCodes.SUCCESS)
                {
                    log.Debug("TIAdapter.InitDongle() - GAP_SetParam failed");
                }
                response = SendGAPCommand(500, new GAP_SetParam
                {
                    ParamId = GAP_ParamId.TGAP_CONN_EST_SUPERV_TIMEOUT,
                    ParamValue = 250
                });
                if (response == null || response.Status != HCI_StatusCodes.SUCCESS)
                {
                    log.Debug("TIAdapter.InitDongle() - GAP_SetParam failed");
                }
                // Reached whenever GAP_DeviceInit succeeded, whatever the SetParam results were.
                return true;
            }
        }

        /// <summary>
        /// Runs on the thread the port raises DataReceived on, at the same time as callers waiting
        /// on the events. It reads whatever bytes are available, hands them to the parser and
        /// routes every complete event.
        /// </summary>
        private void Serial_DataReceived(object sender, SerialDataReceivedEventArgs args)
        {
            try
            {
                // Read all the data in from the serial port
                var count = serial.BytesToRead;
                // Reads exactly the count reported just before, so bytes arriving during the read
                // are left for the next callback.
                var data = new byte[count];
                serial.Read(data, 0, count);

                // Enqueue all the data we read to the parser
                parser.EnQueueData(data);

                // Parse out the packet commands. Some may be fragmented over the last couple of packet reads.
                HCIEvent evt;
                // ParseData returns null when no complete packet remains; partial bytes stay in
                // the parser until more data arrives.
                while ((evt = parser.ParseData()) != null)
                {
                    log.Debug("TIAdapter.Serial_DataReceived() - EventRecieved: " + evt.ToString());
                    // Vendor events with one of the opcodes below are handled here and never reach
                    // inboundEvents, so no wait helper can see them.
                    if (evt.EventCode == HCIEvtCode.HCI_NumberOfCompletedPacketsEvent || evt.EventCode == HCIEvtCode.HCI_LE_ExtEvent)
                    {
                        if (evt.Event == HCIEvtOpCode.GAP_TerminateLink)
                        {
                            // Only a successful termination removes the device; any other status
                            // leaves it in connected.
                            var result = new GAP_TerminateLink(evt.Data);
                            if (result.Status == HCI_StatusCodes.SUCCESS)
                            {
                                RemoveDevice(result.ConnectionHandle);
                            }
                        }
                        else if (evt.Event == HCIEvtOpCode.GAP_DeviceInformation)
                        {
                            var result = new GAP_DeviceInformation(evt.Data);
                            if (result.Status == HCI_StatusCodes.SUCCESS)
                            {
                                // Failed reports are dropped, but the event is still set so Scan
                                // wakes up and rechecks its loop condition.
                                deviceInformation.Enqueue(result);
                            }
                            deviceInformationResetEvent.Set();
                        }
                        else if (evt.Event == HCIEvtOpCode.GAP_DeviceDiscoveryDone)
                        {
                            // Ends the Scan loop on its next check; the set wakes it at once
                            // instead of after the 5000 ms timeout.
                            IsScanning = false;
                            deviceInformationResetEvent.Set();
                        }
                        else if (evt.Event == HCIEvtOpCode.GAP_EstablishLink)
                        {
                            new GAP_EstablishLink(evt.Data);
                            // The raw event is stored and parsed later by Connect.
                            establishLinkEvent = evt;
                            establishLinkResetEvent.Set();
                        }
                        else if (evt.Event == HCIEvtOpCode.ATT_HandleValueNotification)
                        {
                            // The notification is routed by connection handle; one for a handle
                            // not in connected is dropped.
                            var result = new ATT_HandleValueNotification(evt.Data);
                            TIDevice device;
                            lock (connected)
                            {
                                connected.TryGetValue(result.ConnHandle, out device);
                            }
                            if (device != null)
                            {
                                // Called outside the lock on connected, so work done by the device
                                // cannot block other dictionary access.
                                device.PassNotification(result.Handle, result.Data);
                            }
                        }
                        else
                        {
                            // All remaining vendor events, including command statuses and ATT
                            // replies, go to the queue for SendGAPCommand and WaitGAPResponse.
                            inboundEvents.Enqueue(evt);
                            inboundResetEvent.Set();
                        }
                    }
                    else
                    {
                        // Non-vendor events such as HCI command complete go to the same queue for
                        // WaitResponse.
                        inboundEvents.Enqueue(evt);
                        inboundResetEvent.Set();
                    }
                }
            }
            catch (Exception e)
            {
                // Errors are logged and swallowed so the callback keeps running for later data.
                log.Error("TIAdapter.Serial_DataReceived()", e);
            }
        }

        #endregion

        #region Device Command
        /// <summary>
        /// A closed port removes the device and returns null. Otherwise it sends Read RSSI with no
        /// status wait and waits 1000 ms for a command-complete event. A null reply makes
        /// response.Data throw, and the catch turns that into null.
        /// </summary>
        public int? ReadRSSI(ushort handle)
        {
            log.Debug(string.Format("TIAdapter.ReadRSSI({0})", handle));
            if (!serial.IsOpen)
            {
                RemoveDevice(handle);
                return null;
            }
            lock (serial)
            {
                if (!SendCommand(new HCI_ReadRSSIRequest
                {
                    ConnHandle = handle
                }))
                {
                    return null;
                }
                try
                {
                    var response = WaitResponse(1000, HCIEvtCode.HCI_CommandCompleteEvent);
                    var rssiData = new HCI_ReadRSSI(response.Data);
                    // Status, opcode and handle must all match this request, and a reported RSSI
                    // of 127 is treated as no reading.
                    if (rssiData.Status != HCI_StatusCodes.SUCCESS ||
                        rssiData.Opcode != HCICmdOpcode.HCIStatus_ReadRSSI ||
                        rssiData.ConnHandle != handle ||
                        rssiData.RSSI == 127
                        )
                    {
                        return null;
                    }
                    return rssiData.RSSI;
                }
                catch
                {
                    return null;
                }
            }
        }
        /// <summary>
        /// Returns true once the dongle accepts the terminate request; the device leaves connected
        /// only when its GAP_TerminateLink event arrives.
        /// </summary>
        public bool Disconnect(ushort handle)
        {
            log.Debug(string.Format("TIAdapter.Disconnect({0})", handle));
            if (!serial.IsOpen)
            {
                RemoveDevice(handle);
                return false;
            }
            lock (serial)
            {
                var response = SendGAPCommand(1000, new GAP_TerminateLinkRequest
                {
                    ConnectionHandle = handle,
                    TerminationReason = HCIExt_StatusCodes.HCI_ERR_REMOTE_USER_TERM_CONN,
                });
                if (response == null || response.Status != HCI_StatusCodes.SUCCESS)
                {
                    return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Collects attribute handles from a series of ATT_ReadByTypeRsp events until one reports
        /// bleProcedureComplete. Two replies with two and one handles and then a complete give
        /// three handles. A complete reply with nothing before it gives an empty array. An error
        /// reply, a 4000 ms timeout or any other status gives null.
        /// </summary>
        public ushort[] FindCharacteristicHandle(ushort handle, byte[] uuid)
        {
            log.Debug(string.Format("TIAdapter.FindCharacteristicHandle({0}, {1})", handle, uuid));
            if (!serial.IsOpen)
            {
                RemoveDevice(handle);
                return null;
            }
            lock (serial)
            {
                var response = SendGAPCommand(500, new GATT_DiscCharsByUUID
                {
                    Type = uuid,
                    ConnHandle = handle,
                });
                if (response == null || response.Status != HCI_StatusCodes.SUCCESS)
                {
                    log.Debug(string.Format("TIAdapter.FindCharacteristicHandle({0}, {1})", handle, uuid) + " - GATT_DiscCharsByUUID failed");
                    return null;
                }
                var results = new List<ushort>();
                for (; ; )
                {
                    // Each wait gets its own 4000 ms, so a long discovery can run well past that
                    // in total.
                    var useful = WaitGAPResponse(4000, HCIEvtOpCode.ATT_ReadByTypeRsp, HCIEvtOpCode.ATT_ErrorRsp);
                    if (useful == null || useful.Event == HCIEvtOpCode.ATT_ErrorRsp)
                    {
                        return null;
                    }
                    var useResponse = new ATT_ReadByTypeRsp(useful.Data);
                    if (useResponse.Status == HCI_StatusCodes.bleProcedureComplete)
                    {
                        return results.ToArray();
                    }
                    if (useResponse.Status != HCI_StatusCodes.SUCCESS)
                    {
                        // Leaves the loop so the method returns null and discards handles already
                        // collected.
                        break;
                    }
                    results.AddRange(useResponse.Values.Select(value => value.Handle));
                }
                return null;
            }
        }

        /// <summary>
        /// Reads one characteristic by handle. It returns the value only after a successful command
        /// status and then a successful ATT_ReadRsp. An ATT_ErrorRsp, a 4000 ms timeout or any
        /// other status gives null.
        /// </summary>
        public byte[] ReadCharacteristicValue(ushort handle, ushort charHandle)
        {
            log.Debug(string.Format("TIAdapter.ReadCharacteristicValue({0}, {1})", handle, charHandle));
            if (!serial.IsOpen)
            {
                RemoveDevice(handle);
                return null;
            }
            lock (serial)
            {
                var response = SendGAPCommand(500, new GATT_ReadCharValue
                {
                    Handle = charHandle,
                    ConnHandle = handle,
                });
                if (response == null || response.Status != HCI_StatusCodes.SUCCESS)
                {
                    log.Debug(string.Format("TIAdapter.ReadCharacteristicValue({0}, {1})", handle, charHandle) + " - GATT_ReadCharValue failed");
                    return null;
                }
                var useful = WaitGAPResponse(4000, HCIEvtOpCode.ATT_ReadRsp, HCIEvtOpCode.ATT_ErrorRsp);
                if (useful == null || useful.Event == HCIEvtOpCode.ATT_ErrorRsp)
                {
                    return null;
                }
                var useResponse = new ATT_ReadRsp(useful.Data);
                if (useResponse.Status == HCI_StatusCodes.SUCCESS)
                {
                    return useResponse.Value;
                }
                return null;
            }
        }

        /// <summary>
        /// Works like FindCharacteristicHandle but keeps each attribute's data with its handle. It
        /// collects ATT_ReadByTypeRsp events until bleProcedureComplete, and an error, a timeout or
        /// any other status gives null.
        /// </summary>
        public AttributeValue[] ReadCharacteristicValue(ushort handle, byte[] uuid)
        {
            log.Debug(string.Format("TIAdapter.ReadCharacteristicValue({0}, {1})", handle, uuid));
            if (!serial.IsOpen)
            {
                RemoveDevice(handle);
                return null;
            }
            lock (serial)
            {
                var response = SendGAPCommand(500, new GATT_ReadUsingCharUUID
                {
                    Type = uuid,
                    ConnHandle = handle,
                });
                if (response == null || response.Status != HCI_StatusCodes.SUCCESS)
                {
                    log.Debug(string.Format("TIAdapter.ReadCharacteristicValue({0}, {1})", handle, uuid) + " - GATT_ReadUsingCharUUID failed");
                    return null;
                }
                var results = new List<AttributeValue>();
                for (; ; )
                {
                    var useful = WaitGAPResponse(4000, HCIEvtOpCode.ATT_ReadByTypeRsp, HCIEvtOpCode.ATT_ErrorRsp);
                    if (useful == null || useful.Event == HCIEvtOpCode.ATT_ErrorRsp)
                    {
                        return null;
                    }
                    var useResponse = new ATT_ReadByTypeRsp(useful.Data);
                    if (useResponse.Status == HCI_StatusCodes.bleProcedureComplete)
                    {
                        return results.ToArray();
                    }
                    if (useResponse.Status != HCI_StatusCodes.SUCCESS)
                    {
                        break;
                    }
                    // Each value becomes its own AttributeValue, so one read can return several
                    // attributes.
                    results.AddRange(useResponse.Values.Select(value => new AttributeValue { Handle = value.Handle, Data = value.Data }));
                }
                return null;
            }
        }

        /// <summary>
        /// If command is true it writes without response, and success means only that the dongle
        /// accepted the command. Otherwise it also waits up to 4000 ms for an ATT_WriteRsp, so true
        /// means the peer confirmed the write.
        /// </summary>
        public bool WriteCharacteristicValue(ushort handle, ushort charHandle, byte[] data, bool command)
        {
            log.Debug(string.Format("TIAdapter.ReadCharacteristic({0}, {1}, {2})", handle, charHandle, data));
            if (!serial.IsOpen)
            {
                RemoveDevice(handle);
                return false;
            }
            lock (serial)
            {
                if (command)
                {
                    var response = SendGAPCommand(500, new GATT_WriteNoRsp
                    {
                        Handle = charHandle,
                        ConnHandle = handle,
                        Value = data
                    });
                    if (response == null || response.Status != HCI_StatusCodes.SUCCESS)
                    {
                        log.Debug(string.Format("TIAdapter.WriteCharacteristicValue({0}, {1}, {2})", handle, charHandle, data) + " - GATT_WriteNoRsp failed");
                        return false;
                    }
                    return true;
                }
                else
                {
                    var response = SendGAPCommand(500, new GATT_WriteCharValue
                    {
                        Handle = charHandle,
                        ConnHandle = handle,
                        Value = data
                    });
                    if (response == null || response.Status != HCI_StatusCodes.SUCCESS)
                    {
                        log.Debug(string.Format("TIAdapter.WriteCharacteristicValue({0}, {1}, {2})", handle, charHandle, data) + " - GATT_WriteCharValue failed");
                        return false;
                    }
                    // An ATT_ErrorRsp from the peer or no reply within 4000 ms makes the write
                    // fail.
                    var useful = WaitGAPResponse(4000, HCIEvtOpCode.ATT_WriteRsp, HCIEvtOpCode.ATT_ErrorRsp);
                    if (useful == null || useful.Event == HCIEvtOpCode.ATT_ErrorRsp)
                    {
                        return false;
                    }
                    var useResponse = new ATT_WriteRsp(useful.Data);
                    if (useResponse.Status == HCI_StatusCodes.SUCCESS)
                    {
                        return true;
                    }
                    return false;
                }
            }
        }

        /// <summary>
        /// Passes the four values to the dongle unchanged and returns true once the request status
        /// succeeds; it does not wait for any later event about the new parameters.
        /// </summary>
        public bool UpdateLinkParams(ushort handle, ushort intervalMin, ushort intervalMax, ushort connectionLatency, ushort connectionTimeout)
        {
            log.Debug(string.Format("TIAdapter.UpdateLinkParams({0}, {1}, {2}, {3}, {4})", handle, intervalMin, intervalMax, connectionLatency, connectionTimeout));
            if (!serial.IsOpen)
            {
                RemoveDevice(handle);
                return false;
            }
            lock (serial)
            {
                var response = SendGAPCommand(500, new GAP_UpdateLinkParamReq
                {
                    ConnectionHandle = handle,
                    IntervalMin = intervalMin,
                    IntervalMax = intervalMax,
                    ConnectionLatency = connectionLatency,
                    ConnectionTimeout = connectionTimeout
                });
                if (response == null || response.Status != HCI_StatusCodes.SUCCESS)
                {
                    log.Debug(
                        string.Format("TIAdapter.UpdateLinkParams({0}, {1}, {2}, {3}, {4})", handle, intervalMin,
                            intervalMax, connectionLatency, connectionTimeout) + "- UpdateLinkParams failed");
                    return false;
                }
                return true;
            }
        }

        #endregion

    }
}
