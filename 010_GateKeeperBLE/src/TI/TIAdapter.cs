using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Serilog;
using System.Threading;
using System.IO.Ports;
using GateKeeper.Common;

namespace GateKeeper.BLE.TI
{
	/// <summary>
	/// TIAdapter is a wrapper for comunciating with the TI CC2540 chipset BLE module and their derivatives, it
	/// handles the details of the HCI on the device and will work with any device running their BLE HCI
	/// firmware.
	/// </summary>
	public class TIAdapter : IBLEAdapter, IDisposable
	{
		/// <summary>
		/// Every adapter made, so DisposeAll can release their ports and Open can skip a port
		/// another adapter holds.
		/// </summary>
		static readonly List<TIAdapter> instances = new List<TIAdapter>();

		/// <summary>
		/// This adapter's serial port to commuicate with the CC2540 device
		/// </summary>
		SolidSerialPort serial = SolidSerialPortFactory.CreatePort();

		/// <summary>
		/// The port of the dongle this adapter opened last.
		/// </summary>
		public string PortName { get; private set; }

		/// <summary>
		/// This class is used to parse the messages that comeback from the HCI port to determine
		/// what command/operation they are associated with and pass the events off to the appropriate
		/// places to finish processing.
		/// </summary>
		CommParser parser = new CommParser();

		/// <summary>
		/// This is the list of all connected devices
		/// </summary>
		Dictionary<ushort, TIDevice> connected = new Dictionary<ushort, TIDevice>();

		/// <summary>
		/// This thread is used to scan for devices in the background without locking the main thread
		/// </summary>
		Thread scanThread;

		/// <summary>
		/// Scanning will continue while this is true, if it is set to false it will stop firing
		/// new scans.
		/// </summary>
		bool shouldScan;
		
		/// <summary>
		/// Event for informational messages about the communication with the device.
		/// </summary>
		public EventHandler<InfoMessage> MessageGenerated { get; set; }

		/// <summary>
		/// This event is fired whenever a scan result comes in from the CC2540
		/// </summary>
		public EventHandler<BLEScanData> ScanReceived{ get; set; }

		/// <summary>
		/// This lock prevents mulitple simultaneous scan/connect commands from clashing on the HCI UART port.
		/// </summary>
		object scanConnectLock = new object();

		/// <summary>
		/// Signals waiters that inboundEvents holds events not handled in Serial_DataReceived.
		/// </summary>
		AutoResetEvent inboundResetEvent = new AutoResetEvent(false);
		ConcurrentQueue<HCIEvent> inboundEvents = new ConcurrentQueue<HCIEvent>();

		/// <summary>
		/// Set for every scan report and for discovery done, so Scan wakes up to read its queue or
		/// its IsScanning flag.
		/// </summary>
		AutoResetEvent deviceInformationResetEvent = new AutoResetEvent(false);
		ConcurrentQueue<GAP_DeviceInformation> deviceInformation = new ConcurrentQueue<GAP_DeviceInformation>();

		/// <summary>
		/// Set together with establishLinkEvent when the dongle reports a link was set up, or
		/// failed to be.
		/// </summary>
		AutoResetEvent establishLinkResetEvent = new AutoResetEvent(false);
		HCIEvent establishLinkEvent = new HCIEvent();


		/// <summary>
		/// Returns true if the serial communication has been established with the dongle.
		/// </summary>
		public bool IsOpen { get { return serial.IsOpen; } }

		/// <summary>
		/// Open state as last seen by the controller, which reports the changes.
		/// </summary>
		public bool LastIsOpen { get; set; }

		/// <summary>
		/// Determines if the dongle is currently scaning for devices or not.
		/// </summary>
		public bool IsScanning { get; private set; }

		/// <summary>
		/// Determines if any connection attempt is ongoing
		/// </summary>
		public bool IsConnecting { get; private set; }

		/// <summary>
		/// Returns the name of this device for use in reporting scan results so users don't
		/// need to pay attention to the type they are using.
		/// </summary>
		public string Name { get { return "GateKeeper"; } }

		/// <summary>
		/// Returns a list of all connected devices
		/// </summary>
		public IEnumerable<IBLEDevice> ConnectedDevices { get { lock (connected) return new List<IBLEDevice>(connected.Values); } }

		/// <summary>
		/// Default Constructor for the TIAdapter class
		/// </summary>
		public TIAdapter()
		{
			lock (instances)
				instances.Add(this);
		}

		/// <summary>
		/// Closes every adapter made so far and forgets them, so a new set can take the ports.
		/// </summary>
		public static void DisposeAll()
		{
			List<TIAdapter> all;
			lock (instances)
			{
				all = new List<TIAdapter>(instances);
				instances.Clear();
			}

			foreach (var a in all)
				a.Dispose();
		}

		public void Dispose()
		{
			// Dispose only closes. A disposed adapter can be opened again with Open.
			Close();
		}

		/// <summary>
		/// Close this device and free all of the resources
		/// </summary>
		public void Close()
		{
			try
			{
				if(serial.IsOpen)
				{
					// Scanning is stopped before links are dropped, so the scan thread no longer
					// holds scanConnectLock or the port.
					StopScanning();

					DisconnectAll();

					lock(serial)
						serial.Close();
				}
			}
			catch(Exception e)
			{ Log.Error(e, "TIAdapter.Close()"); }

			// This runs even if closing failed, so every device object is marked disconnected and
			// the cache is empty afterwards.
			lock (connected)
			{
				foreach(var c in connected)
					c.Value.IsConnected = false;
			
				connected.Clear();
			}
		}

		/// <summary>
		/// Tries the candidate ports (PortDetector's list) in turn and begins communication with
		/// the first dongle that answers. Ports held by another open adapter are skipped.
		/// </summary>
		public bool Open(List<string> ports)
		{
			try
			{
				if(serial.IsOpen)
					return false;

				if(ports != null && ports.Count > 0)
				{
					// Devices from an earlier session are marked disconnected before the
					// dictionary is replaced, since their handles mean nothing to a newly
					// initialised dongle.
					lock(connected)
					{
						foreach(var c in connected)
							c.Value.IsConnected = false;
					}

					parser = new CommParser();
					connected = new Dictionary<ushort, TIDevice>();

					// Fresh queues and events are made so no signal or event from a previous
					// session is seen by the new one.
					inboundResetEvent = new AutoResetEvent(false);
					inboundEvents = new ConcurrentQueue<HCIEvent>();
					deviceInformationResetEvent = new AutoResetEvent(false);
					deviceInformation = new ConcurrentQueue<GAP_DeviceInformation>();
					establishLinkResetEvent = new AutoResetEvent(false);
					establishLinkEvent = new HCIEvent();
					IsScanning = false;
					IsConnecting = false;

					foreach (var v in ports)
					{
						lock (instances)
						{
							if(instances.Any(a => a != this && a.IsOpen && a.PortName == v))
								continue;
						}

						try
						{
							// Each candidate port is tried in turn. The first one that answers
							// GAP_DeviceInit is kept, and the others are unhooked and disposed.
							serial = SolidSerialPortFactory.CreatePort(new SerialPortConfig(v, 57600, 8, StopBits.One, Parity.None, false, false));
							serial.ReadTimeout = 6000;
							serial.WriteTimeout = 1500;
						}
						catch(System.IO.IOException e)
						{
							Log.Debug("TIAdapter.Open() - could not open serial port", e);
							continue;
						}

						// The handler must be attached before InitDongle, since its replies only
						// arrive through Serial_DataReceived.
						serial.DataReceived += Serial_DataReceived;

						if (InitDongle())
						{
							PortName = v;
							Log.Debug(string.Format("TIAdapter.Open() - found port: {0}", v));
							return true;
						}
					
						serial.DataReceived -= Serial_DataReceived;
						serial.Dispose();

						Log.Debug(string.Format("TIAdapter.Open() - could not communicate with port: {0}", v));
					}

					Log.Debug("TIAdapter.Open() - could not find valid serial device");
					return false;
				}
			}
			catch(Exception e)
			{ Log.Error(e, "TIAdapter.Open()"); }

			return false;
		}

		/// <summary>
		/// Will disconnect all conected peripherials and clear the device cache
		/// </summary>
		public void DisconnectAll()
		{
			if (serial.IsOpen)
			{
				lock (serial)
				{
					var v = SendGAPCommand(500, new GAP_TerminateLinkRequest
						{
							TerminationReason = HCIExt_StatusCodes.HCI_ERR_REMOTE_USER_TERM_CONN,
							ConnectionHandle = 0xFFFF  //< this is specified in the TI BLE stack docs, just use 0xFFFF to kill all links
						});

					if(v == null || v.Status != HCI_StatusCodes.bleSuccess)
						Log.Debug("TIAdapter.DisconnectAll() - GAP_TerminateLinkRequest failed");
				}
			}
		}

		/// <summary>
		/// Connects to a BLE peripheral and returns a device that can be used to interact with the device
		/// </summary>
		public IBLEDevice Connect(BTAddress address, int timeout = -1, bool iPhone = false)
		{
			if (!serial.IsOpen)
				return null;

			var addrType = (iPhone ? GAP_AddrType.Identity : GAP_AddrType.Public);

			// Connect and Scan both hold scanConnectLock, so a connect attempt waits until a
			// running scan pass ends, and a scan pass waits until the connect finishes or times
			// out.
			lock (scanConnectLock)
			{
				IsConnecting = true;
			
				lock (serial)
				{
					// Clear any link event left over from an earlier attempt before sending the
					// request; otherwise WaitOne below could return at once on a stale signal.
					establishLinkResetEvent.Reset();

					var v = SendGAPCommand(500, new GAP_EstablishLinkRequest
						{
							AddrTypePeer = addrType,
							PeerAddr = address.AddressBytes,
							WhiteList = GAP_EnableDisable.Disable
						});

					if(v == null || v.Status != HCI_StatusCodes.bleSuccess)
					{
						Log.Debug(string.Format("TIAdapter.Connect({0}, {1})", address, timeout) + " - GAP_EstablishLinkRequest failed");
						IsConnecting = false;
						return null;
					}
				}

				if(establishLinkResetEvent.WaitOne(timeout) && establishLinkEvent != null)
				{
					var el = new GAP_EstablishLink(establishLinkEvent.Data);

					// A success status alone is not enough: the link must be to the requested
					// address, since the event could belong to another connection attempt.
					if(el.Status == HCI_StatusCodes.bleSuccess && new BTAddress(el.DevAddr) == address)
					{
						var dev = new TIDevice(this, address, el.ConnHandle);

						lock (connected)
						{
							connected.Add(el.ConnHandle, dev);
						}

						IsConnecting = false;
						return dev;
					}
					else
						Log.Debug(string.Format("TIAdapter.Connect({0}, {1})", address, timeout) + " - GAP_EstablishLink failed");
				}
				else
				{
					// On timeout the event may still fire later, so it is cleared again before the
					// cancel is sent.
					establishLinkResetEvent.Reset();
					Log.Debug(string.Format("TIAdapter.Connect({0}, {1})", address, timeout) + " - GAP_EstablishLink timeout");

					lock (serial)
					{
						var v = SendGAPCommand(500, new GAP_TerminateLinkRequest
						{
							TerminationReason = HCIExt_StatusCodes.HCI_ERR_REMOTE_USER_TERM_CONN,
							ConnectionHandle = 0xFFFE  //< cancel pending connect
						});

						if(v == null || v.Status != HCI_StatusCodes.bleSuccess)
							Log.Debug(string.Format("TIAdapter.Connect({0}, {1})", address, timeout) + " - GAP_TerminateLinkRequest failed");
					}

					// After asking the dongle to cancel the pending link, wait up to 7 seconds for
					// the GAP_EstablishLink event that the cancel produces, so that a late event
					// is consumed here and cannot satisfy the next Connect call's wait.
					establishLinkResetEvent.WaitOne(7000);
				}

				IsConnecting = false;
				return null;
			}
		}

		/// <summary>
		/// Cancels a pending connect request that is sent from the connect method on the device.
		/// This aborts the current connecting attempts.
		/// </summary>
		public void CancelConnect()
		{
			if (serial.IsOpen)
			{
				lock (serial)
				{
					var v = SendGAPCommand(500, new GAP_TerminateLinkRequest
						{
							TerminationReason = HCIExt_StatusCodes.HCI_ERR_REMOTE_USER_TERM_CONN,
							ConnectionHandle = 0xFFFE  //< cancel pending connect
						});

					if(v == null || v.Status != HCI_StatusCodes.bleSuccess)
						Log.Debug("TIAdapater.CancelConnect() - GAP_TerminateLinkRequest failed");
				}
			}
		}

		/// <summary>
		/// Starts scanning for BLE devices in range in the background, all devices found are reported
		/// until the scan has stopped.
		/// </summary>
		public void StartScanning()
		{
			if ((scanThread != null && scanThread.IsAlive) || !IsOpen)
				return;

			shouldScan = true;
			// Each loop pass runs one discovery and starts the next as soon as it ends, until
			// shouldScan is cleared or the port closes.
			scanThread = new Thread(() =>
				{
					while (shouldScan && IsOpen)
					{
						try
						{
							foreach(var v in Scan())
							{
								if(ScanReceived != null)
									ScanReceived(this, v);
							}
						}
						catch(ThreadInterruptedException)
						{ break; }
						catch(Exception e)
						{
							Log.Error(e, "Error in TIAdapter.StartScanning()");
						}
					}
				});
			scanThread.Start();
		}

		/// <summary>
		/// Stops an ongoing scan process.
		/// </summary>
		public void StopScanning()
		{
			if(scanThread != null)
			{
				shouldScan = false;
				// Cancelling the discovery makes the dongle send discovery done, which wakes Scan
				// so the thread can exit before Join. Without it Join could block up to the 5
				// second idle wait.
				CancelScan();
				scanThread.Join();
				scanThread = null;
			}
		}

		/// <summary>
		/// Performs a single BLE scan at a go, it returns all devices found in the scan as well as indicating
		/// when it has completed the scan
		/// </summary>
		private IEnumerable<BLEScanData> Scan()
		{ 
			if (!serial.IsOpen)
				yield break;
			else
			{
				lock (scanConnectLock)
				{
					lock (serial)
					{
						var v = SendGAPCommand(500, new GAP_DeviceDiscoveryRequest
							{ 
								ActiveScan = GAP_EnableDisable.Enable,
								Mode = GAP_DiscoveryMode.All,
								WhiteList = GAP_EnableDisable.Disable
							});

						// A null reply, meaning no status within 500 ms, falls through and the
						// scan still waits for results.
						if (v != null && v.Status != HCI_StatusCodes.bleSuccess)
						{
							Log.Debug("TIAdapater.CancelConnect() - GAP_DeviceDiscoveryRequest failed\n" + v.ToString());
						
							// The dongle is already discovering, so results are still expected and
							// IsScanning is set to true for StopScanning. The pass ends here
							// anyway.
							if(v.Status == HCI_StatusCodes.bleAlreadyInRequestedMode)
								IsScanning = true;

							yield break;
						}

						IsScanning = true;
					}

					GAP_DeviceInformation device;

					// The loop ends when the dongle reports discovery done, the port closes, or no
					// scan event arrives for 5 seconds.
					while(IsScanning && IsOpen && deviceInformationResetEvent.WaitOne(5000))
					{
						while (deviceInformation.TryDequeue(out device))
						{
							ushort manuID = 0;

							// The first two bytes of manufacturer data are read as the
							// manufacturer ID, little endian, and stripped from the data. With
							// bytes 4C 00 02 15 the ID is 0x004C and the data becomes 02 15. Data
							// of exactly two bytes or fewer is passed on whole with ID 0.
							if (device.ManuSpecificData != null && device.ManuSpecificData.Length > 2)
							{
								manuID = BitConverter.ToUInt16(device.ManuSpecificData, 0);
								device.ManuSpecificData = device.ManuSpecificData.Skip(2).ToArray();
							}
					
							var s = new BLEScanData
								{
									Time = DateTime.Now,
									Address = new BTAddress(device.DevAddr),
									RSSI = device.Rssi,
									Name = device.Name,
									ManufacturerData = device.ManuSpecificData,
									ServiceUUID = device.ServiceUUIDData
								};						

							yield return s;
						}
					}

					// Cancel only when the loop ended by timeout. If the dongle already reported
					// discovery done, IsScanning is false and no cancel is needed.
					if(IsScanning && IsOpen)
						CancelScan();
					
					IsScanning = false;
				}
			}
		}

		/// <summary>
		/// This cancels the current scan action on the dongle.
		/// </summary>
		private void CancelScan()
		{
			if(serial.IsOpen)
			{
				lock (serial)
				{
					var v = SendGAPCommand(500, new GAP_DeviceDiscoveryCancel());

					if(v == null || v.Status != HCI_StatusCodes.bleSuccess)
						Log.Debug("TIAdapater.CancelScan() - GAP_DeviceDiscoveryCancel failed");
				}
			}
		}

		/// <summary>
		/// This sends a generic command to the device and does not wait for any response
		/// from the device.
		/// </summary>
		private bool SendCommand(IHCISerializable command)
		{
			if (!serial.IsOpen)
				return false;

			try
			{
				var buff = command.ToBytes();

				serial.Write(buff, 0, buff.Length);
				return true;
			}
			catch(Exception e)
			{
				// As in SendGAPCommand, a failed write closes the port and leaves an unopened
				// replacement, so the adapter reads as closed afterwards.
				Log.Error(e, "TIAdapter.SendCommand()");
				serial.Dispose();	
				serial = SolidSerialPortFactory.CreatePort();
				return false;
			}
		}

		/// <summary>
		/// This sends a GAP command to the device and waits for a valid response from the device, or it times out
		/// </summary>
		private GAP_HCI_ExtentionCommandStatus SendGAPCommand(int timeout, IHCISerializable command)
		{
			if (!serial.IsOpen)
				return null;

			try
			{
				var buff = command.ToBytes();

				serial.Write(buff, 0, buff.Length);

				// Each signal may cover several queued events, so the queue is drained after every
				// wake. Events that do not match this command are dequeued and dropped, not put
				// back. A null return means no matching status arrived within timeout milliseconds
				// of the last signal; the timeout restarts with every wake. Events already queued
				// are read before waiting: a reply queued behind the one that ended the previous
				// wait has no signal left of its own.
				while(!inboundEvents.IsEmpty || inboundResetEvent.WaitOne(timeout))
				{
					HCIEvent evt;

					while(inboundEvents.TryDequeue(out evt))
					{
						// Only the command status whose opcode equals the sent command's opcode
						// ends the wait, so a late status from an earlier command is skipped.
						if((evt.EventCode == HCIEvtCode.HCI_NumberOfCompletedPacketsEvent ||
						    evt.EventCode == HCIEvtCode.HCI_LE_ExtEvent) &&
					  		evt.Event == HCIEvtOpCode.GAP_HCI_ExtentionCommandStatus)
						{
							var rsp = new GAP_HCI_ExtentionCommandStatus(evt.Data);
							
							if(rsp.OpCode == command.OpCodeValue)
								return rsp;
						}
					}
				}
			}
			catch(ThreadAbortException)
			{ throw; }
			catch(ThreadInterruptedException)
			{ throw; }
			catch(Exception e)
			{
				// Any write or parse failure drops the port and swaps in a new unopened
				// SolidSerialPort, so IsOpen turns false and every public method then returns
				// early until Open is called again.
				Log.Error(e, "TIAdapter.SendGAPCommand()");
				serial.Dispose();	
				serial = SolidSerialPortFactory.CreatePort();
			}

			return null;
		}

		private HCIEvent WaitGAPResponse(int timeout, params HCIEvtOpCode[] opcodes)
		{			
			if (!serial.IsOpen)
				return null;
			
			try
			{
				while(!inboundEvents.IsEmpty || inboundResetEvent.WaitOne(timeout))
				{
					HCIEvent evt;

					while(inboundEvents.TryDequeue(out evt))
					{
						if(evt.EventCode == HCIEvtCode.HCI_NumberOfCompletedPacketsEvent ||
							evt.EventCode == HCIEvtCode.HCI_LE_ExtEvent)
						{
							foreach(var v in opcodes)
							{
								if(evt.Event == v)
									return evt;
							}
						}
					}
				}
			}
			catch(ThreadAbortException)
			{ throw; }
			catch(ThreadInterruptedException)
			{ throw; }
			catch(Exception e)
			{ Log.Error(e, "TIAdapter.WaitGAPResponse()"); }

			return null;
		}

		private HCIEvent WaitResponse(int timeout, params HCIEvtCode[] evecodes)
		{
			if (!serial.IsOpen)
				return null;
			
			try
			{
				while(!inboundEvents.IsEmpty || inboundResetEvent.WaitOne(timeout))
				{
					HCIEvent evt;

					while(inboundEvents.TryDequeue(out evt))
					{
						foreach(var v in evecodes)
						{
							if(evt.EventCode == v)
								return evt;
						}
					}
				}
			}
			catch(ThreadAbortException)
			{ throw; }
			catch(ThreadInterruptedException)
			{ throw; }
			catch(Exception e)
			{ Log.Error(e, "TIAdapter.WaitResponse()"); }

			return null;
		}

		private void RemoveDevice(ushort handle)
		{
			lock (connected)
			{
				if (connected.ContainsKey (handle))
				{
					connected[handle].IsConnected = false;
					connected.Remove (handle);
				}			
			}
		}

		private bool InitDongle()
		{
			lock (serial)
			{
				// The dongle is set up as a Central with at most 16 scan responses. If this step
				// fails, the port is rejected. Failures of the parameter writes that follow are
				// only logged.
				var v = SendGAPCommand(1000, new GAP_DeviceInit { MaxScanResponses = 16, ProfileRole = GAP_Profile.Central });

				if(v == null || v.Status != HCI_StatusCodes.bleSuccess)
				{
					Log.Debug("TIAdapter.InitDongle() - GAP_DeviceInit failed");
					return false;
				}

				// Any links left open on the dongle from a previous run are dropped.
				DisconnectAll();

				// A value of 0 turns off the dongle's filtering of advertising reports, so
				// repeated reports from a device are still delivered.
				v = SendGAPCommand(500, new GAP_SetParam{ ParamId = GAP_ParamId.TGAP_FILTER_ADV_REPORTS, ParamValue = 0 } );

				if(v == null || v.Status != HCI_StatusCodes.bleSuccess)
					Log.Debug("TIAdapter.InitDongle() - GAP_SetParam failed");

				// Each general discovery lasts 100 ms, after which the dongle reports discovery
				// done and the scan thread starts the next pass.
				v = SendGAPCommand(500, new GAP_SetParam{ ParamId = GAP_ParamId.TGAP_GEN_DISC_SCAN, ParamValue = 100 } );

				if(v == null || v.Status != HCI_StatusCodes.bleSuccess)
					Log.Debug("TIAdapter.InitDongle() - GAP_SetParam failed");

				// Scan interval and window are equal (16 units), so the radio listens all the time
				// during a discovery.
				v = SendGAPCommand(500, new GAP_SetParam{ ParamId = GAP_ParamId.TGAP_GEN_DISC_SCAN_INT, ParamValue = 16 } );

				if(v == null || v.Status != HCI_StatusCodes.bleSuccess)
					Log.Debug("TIAdapter.InitDongle() - GAP_SetParam failed");

				v = SendGAPCommand(500, new GAP_SetParam{ ParamId = GAP_ParamId.TGAP_GEN_DISC_SCAN_WIND, ParamValue = 16 } );

				if(v == null || v.Status != HCI_StatusCodes.bleSuccess)
					Log.Debug("TIAdapter.InitDongle() - GAP_SetParam failed");
			
				// this command tells the BLE peripheral that we want to establish our connections with a supervison timeout of a given time
				// this should extend the connections further than other devices would request if they attempted to negotiate with the device
				v = SendGAPCommand(500, new GAP_SetParam{ ParamId = GAP_ParamId.TGAP_CONN_EST_SUPERV_TIMEOUT, ParamValue = 250 } );

				// Under the supervision timeout's 10 ms unit, 250 gives 2.5 seconds.
				if(v == null || v.Status != HCI_StatusCodes.bleSuccess)
					Log.Debug("TIAdapter.InitDongle() - GAP_SetParam failed");

				// The dongle's own address and HCI version go to the log; neither decides whether
				// the port is kept.
				if(SendCommand(new HCI_ReadBDADDRRequest()))
				{
					var r = WaitResponse(500, HCIEvtCode.HCI_CommandCompleteEvent);
					if(r != null)
						Log.Debug("TIAdapter.InitDongle() - " + new HCI_ReadBDADDR(r.Data));
				}

				if(SendCommand(new HCI_ReadLocalVersionInfoRequest()))
				{
					var r = WaitResponse(500, HCIEvtCode.HCI_CommandCompleteEvent);
					if(r != null)
						Log.Debug("TIAdapter.InitDongle() - " + new HCI_ReadLocalVersionInfo(r.Data));
				}

				return true;
			}
		}

		/// <summary>
		/// Event handler for the SerialPort firing the data received event, this event will feed the parseing system for
		/// data coming back from the device.
		/// </summary>
		private void Serial_DataReceived(object sender, SerialDataReceivedEventArgs args)
		{
			try
			{
				// Only the bytes available now are read. Partial events are completed on a later
				// call through the parser's buffer.
				int avail = serial.BytesToRead;
				byte[] vals = new byte[avail];
				serial.Read(vals, 0, avail);
							
				parser.EnQueueData(vals);

				HCIEvent evt = null;

				// The parser keeps incomplete bytes between calls; ParseData returns null once no
				// whole event is left, so one read can produce zero, one or many events.
				while((evt = parser.ParseData()) != null)
				{
					// Events the adapter handles itself (link end, scan results, scan done, link
					// established, notifications) are routed here and never reach inboundEvents.
					// Everything else is queued for the thread waiting in SendGAPCommand,
					// WaitGAPResponse or WaitResponse.
					if(evt.EventCode == HCIEvtCode.HCI_NumberOfCompletedPacketsEvent ||
					   evt.EventCode == HCIEvtCode.HCI_LE_ExtEvent)
					{
						if(evt.Event == HCIEvtOpCode.GAP_TerminateLink)
						{
							var t = new GAP_TerminateLink(evt.Data);

							// Only a successful termination removes the device and marks it
							// disconnected.
							if(t.Status == HCI_StatusCodes.bleSuccess)
								RemoveDevice(t.ConnectionHandle);
						}
						else if(evt.Event == HCIEvtOpCode.GAP_DeviceInformation)
						{
							var devInfo = new GAP_DeviceInformation(evt.Data);

							if(devInfo.Status == HCI_StatusCodes.bleSuccess)
								deviceInformation.Enqueue(devInfo);

							// The signal is set even when the status is not success, so the scan
							// loop wakes and its 5 second idle timeout restarts.
							deviceInformationResetEvent.Set();
						}
						else if(evt.Event == HCIEvtOpCode.GAP_DeviceDiscoveryDone)
						{
							// Clearing IsScanning and waking the scan loop lets Scan leave its
							// wait at once when the dongle reports the discovery finished.
							IsScanning = false;
							deviceInformationResetEvent.Set();
						}
						else if(evt.Event == HCIEvtOpCode.GAP_EstablishLink)
						{
							var o = new GAP_EstablishLink(evt.Data);

							// The raw event is stored before the signal is set, so a waiter woken
							// by establishLinkResetEvent always finds the matching event in
							// establishLinkEvent.
							establishLinkEvent = evt;
							establishLinkResetEvent.Set();
						}
						else if(evt.Event == HCIEvtOpCode.ATT_HandleValueNotification)
						{
							var n = new ATT_HandleValueNotification(evt.Data);
							
							// Notifications for handles not in the cache are dropped.
							TIDevice d;
							lock (connected)
								connected.TryGetValue(n.ConnHandle, out d);
							if(d != null)
								d.PassNotification(n.Handle, n.Data);
						}
						else
						{
							inboundEvents.Enqueue(evt);
							inboundResetEvent.Set();
						}
					}
					else
					{
						inboundEvents.Enqueue(evt);
						inboundResetEvent.Set();
					}
				}
			}
			catch(Exception e)
			{ Log.Error(e, "TIAdapter.Serial_DataReceived()"); }
		}

		/// <summary>
		/// Reads the BLE RSSI on the given device if it is connected, returns null if it could not be read
		/// </summary>
		public int? ReadRSSI(ushort handle)
		{
			// With the port closed the link cannot exist, so the device is dropped from the cache.
			// The other per-device methods do the same.
			if (!serial.IsOpen)
			{
				RemoveDevice(handle);
				return null;
			}

			try
			{
				lock (serial)
				{
					if (!SendCommand(new HCI_ReadRSSIRequest { ConnHandle = handle }))
						return null;
			
					// A null from WaitResponse makes .Data throw, which the catch below turns into
					// a null result.
					var rsp = new HCI_ReadRSSI(WaitResponse(
					                               1000,
					                               HCIEvtCode.HCI_CommandCompleteEvent
					                           ).Data);

					// An RSSI of 127 means the value is unavailable and is reported as null. The
					// reply must also match this opcode and handle.
					if (rsp.Status != HCI_StatusCodes.bleSuccess ||
					    rsp.Opcode != HCICmdOpcode.HCIStatus_ReadRSSI ||
					    rsp.ConnHandle != handle ||
					    rsp.RSSI == 127)
						return null;
			
					return rsp.RSSI;
				}
			}
			catch
			{
				return null;
			}
		}

		/// <summary>
		/// Disconnects a device by executing GAPTerminateLink OpCode.
		/// </summary>
		public bool Disconnect(ushort handle)
		{
			if (!serial.IsOpen)
			{
				RemoveDevice(handle);
				return false;
			}

			lock (serial)
			{			
				var v = SendGAPCommand(1000,
				                       new GAP_TerminateLinkRequest
				                           {
				                               ConnectionHandle = handle,
				                               TerminationReason = HCIExt_StatusCodes.HCI_ERR_REMOTE_USER_TERM_CONN
				                           }
				    );

				if (v == null || v.Status != HCI_StatusCodes.bleSuccess)
					return false;

				return true;
			}
		}

		/// <summary>
		/// This method looks up a list of characteristic handles using a specific 128 bit UUID to select only those services
		/// with the same UUID, this is useful for finding which handle to use on a service that will implement a given characteristic
		/// </summary>
		public ushort[] FindCharacteristicHandle(ushort handle, byte[] uuid)
		{
			Log.Debug(string.Format("TIAdapter.FindCharacteristicHandle({0}, {1})", handle, uuid));

			if (!serial.IsOpen)
			{
				RemoveDevice(handle);
				return null;
			}

			lock (serial)
			{
				var v = SendGAPCommand(
					        500,
					        new GATT_DiscCharsByUUID
						        {
							        Type = uuid,
							        ConnHandle = handle
						        }
				        );

				if(v == null || v.Status != HCI_StatusCodes.bleSuccess)
				{
					Log.Debug(string.Format("TIAdapter.FindCharacteristicHandle({0}, {1})", handle, uuid) + " - GATT_DiscCharsByUUID failed");
					return null;
				}

				List<ushort> returnValues = new List<ushort>();

				// Results arrive in several ATT_ReadByTypeRsp events. Handles are gathered until a
				// bleProcedureComplete status. An error response, a 4 second gap or any other
				// status gives null, and partial results are dropped.
				while(true)
				{
					var r = WaitGAPResponse(
						        4000,
						        HCIEvtOpCode.ATT_ReadByTypeRsp,
						        HCIEvtOpCode.ATT_ErrorRsp
					        );

					if(r == null || r.Event == HCIEvtOpCode.ATT_ErrorRsp)
						return null;

					var rsp = new ATT_ReadByTypeRsp(r.Data);

					if(rsp.Status == HCI_StatusCodes.bleProcedureComplete)
						return returnValues.ToArray();

					if(rsp.Status != HCI_StatusCodes.bleSuccess)
						break;

					foreach(var s in rsp.Values)
						returnValues.Add(s.Handle);
				}

				return null;
			}
		}

		/// <summary>
		/// This executes a read command to a GATT attribute or characteristic handle to the device
		/// and if succesfull returns the value that is stored in the device
		/// </summary>
		public byte[] ReadCharacteristicValue(ushort handle, ushort charHandle)
		{
			if(!serial.IsOpen)
			{
				RemoveDevice(handle);
				return null;
			}

			lock (serial)
			{
				var v = SendGAPCommand(
					        500,
					        new GATT_ReadCharValue
						        {
							        Handle = charHandle,
							        ConnHandle = handle
						        }
				        );

				if(v == null || v.Status != HCI_StatusCodes.bleSuccess)
				{
					Log.Debug(string.Format("TIAdapter.ReadCharacteristicValue({0}, {1})", handle, charHandle) + " - GATT_ReadCharValue failed");
					return null;
				}

				// The status only confirms the request was sent. The value arrives later in
				// ATT_ReadRsp, or the peer refuses it with ATT_ErrorRsp.
				var r = WaitGAPResponse(
						4000,
						HCIEvtOpCode.ATT_ReadRsp,
						HCIEvtOpCode.ATT_ErrorRsp
					);

				if(r == null || r.Event == HCIEvtOpCode.ATT_ErrorRsp)
					return null;

				var rsp = new ATT_ReadRsp(r.Data);

				if(rsp.Status == HCI_StatusCodes.bleSuccess)
					return rsp.Value; 

				return null;
			}
		}

		/// <summary>
		/// This method will return all attributes that match the give uuid, it will return a list of handle/value
		/// pairs that will allow the code to operate on those results if desired
		/// </summary>
		public AttributeValue[] ReadCharacteristicValue(ushort handle, byte[] uuid)
		{
			if (!serial.IsOpen)
			{
				RemoveDevice(handle);
				return null;
			}

			lock (serial)
			{
				var v = SendGAPCommand(500, 
					                   new GATT_ReadUsingCharUUID
						                   {
							                   Type = uuid,
							                   ConnHandle = handle
						                   }
				        );
				
				if (v == null || v.Status != HCI_StatusCodes.bleSuccess)
				{
					Log.Debug(string.Format("TIAdapter.ReadCharacteristicValue({0}, {1})", handle, uuid) + " - GATT_ReadUsingCharUUID failed");
					return null;
				}

				List<AttributeValue> returnValues = new List<AttributeValue>();

				// As in FindCharacteristicHandle, values are gathered until procedure complete,
				// and anything else gives null.
				while(true)
				{
					var r = WaitGAPResponse (
						        4000,
						        HCIEvtOpCode.ATT_ReadByTypeRsp,
						        HCIEvtOpCode.ATT_ErrorRsp
					        );

					if (r == null || r.Event == HCIEvtOpCode.ATT_ErrorRsp)
						return null;

					var rsp = new ATT_ReadByTypeRsp(r.Data);

					if (rsp.Status == HCI_StatusCodes.bleProcedureComplete)
						return returnValues.ToArray();

					if(rsp.Status != HCI_StatusCodes.bleSuccess)
						break;

					foreach(var s in rsp.Values)
					{
						returnValues.Add(
							new AttributeValue
							{
								Handle = s.Handle,
								Data = s.Data
							}
						);
					}
				}

				return null;
			}
		}

		/// <summary>
		/// This sends a write to a given characteristic handle on the device, which attribute
		/// of the device is being sent the data is determined by the charHandle, which is an offset
		/// from the device handle of the service created when the service characteristic is created,
		/// typically this will be the handle + 2 where handle is the offset to the service (characteristic declaration)
		/// and the + 2 byte offset is the opcode reservation and attribute count information for the service attribute
		/// </summary>
		public bool WriteCharacteristicValue(ushort handle, ushort charHandle, byte[] data, bool command = false)
		{
			if(!serial.IsOpen)
			{
				RemoveDevice(handle);
				return false;
			}

			lock (serial)
			{
				// A write without response is complete once the dongle accepts the command. No ATT
				// reply is awaited.
				if(command)
				{
					var c = SendGAPCommand(
						500,
						new GATT_WriteNoRsp
							{
								Handle = charHandle,
								ConnHandle = handle,
								Value = data
							}
					);

					if(c == null || c.Status != HCI_StatusCodes.bleSuccess)
					{
						Log.Debug (string.Format("TIAdapter.WriteCharacteristicValue({0}, {1}, {2})", handle, charHandle, data) + " - GATT_WriteNoRsp failed");
						return false;
					}

					return true;
				}

				var v = SendGAPCommand(
					        500,
					        new GATT_WriteCharValue
						        {
							        Handle = charHandle,
							        ConnHandle = handle,
							        Value = data
						        }
				        );

				if(v == null || v.Status != HCI_StatusCodes.bleSuccess)
				{
					Log.Debug (string.Format("TIAdapter.WriteCharacteristicValue({0}, {1}, {2})", handle, charHandle, data) + " - GATT_WriteCharValue failed");
					return false;
				}

				// Unlike the no-response path, a write request succeeds only when the peer sends
				// ATT_WriteRsp within 4 seconds.
				var r = WaitGAPResponse (
					        4000,
					        HCIEvtOpCode.ATT_WriteRsp,
					        HCIEvtOpCode.ATT_ErrorRsp
				        );

				if(r == null || r.Event == HCIEvtOpCode.ATT_ErrorRsp)
					return false;

				var rsp = new ATT_WriteRsp(r.Data);

				if(rsp.Status == HCI_StatusCodes.bleSuccess)
					return true;

				return false;
			}
		}

		/// <summary>
		/// This command tells the device to change the connection parameters
		/// </summary>
		public bool UpdateLinkParams(ushort handle, ushort intervalMin, ushort intervalMax, ushort connectionLatency, ushort connectionTimeout)
		{
			if(!serial.IsOpen)
			{
				RemoveDevice(handle);
				return false;
			}

			lock (serial)
			{
				var v = SendGAPCommand(
					500,
					new GAP_UpdateLinkParamReq
					{
						ConnectionHandle = handle,
						IntervalMin = intervalMin,
						IntervalMax = intervalMax,
						ConnectionLatency = connectionLatency,
						ConnectionTimeout = connectionTimeout
					}
				);

				// Success only means the dongle accepted the request. The new parameters take
				// effect later, and this method does not wait for that.
				if(v == null || v.Status != HCI_StatusCodes.bleSuccess)
				{
					Log.Debug(string.Format("TIAdapter.UpdateLinkParams({0}, {1}, {2}, {3}, {4})", handle, intervalMin, intervalMax, connectionLatency, connectionTimeout) + "- UpdateLinkParams failed");
					return false;
				}

				return true;
			}
		}

		/// <summary>
		/// DiscAllChars is used to discover all of the characteristics on the device
		/// </summary>
		public Dictionary<ushort, byte[]> DiscoverAllCharactersitics(ushort handle)
		{
			Log.Debug("TIAdapter.DiscoverAllCharacteristics");

			if (!serial.IsOpen)
			{
				RemoveDevice(handle);
				return null;
			}

			lock (serial)
			{
				var v = SendGAPCommand(
					        500,
					        new GATT_DiscAllChars
						        {
							        ConnHandle = handle
						        }
				        );

				if(v == null || v.Status != HCI_StatusCodes.bleSuccess)
				{
					Log.Debug("TIAdapter.DiscAllChars failed");
					return null;
				}

				Dictionary<ushort, byte[]> characteristics = new Dictionary<ushort, byte[]>();

				// Pages are gathered until procedure complete, keyed by attribute handle. Any
				// error or 4 second gap gives null.
				while(true)
				{
					var r = WaitGAPResponse(
						        4000,
						        HCIEvtOpCode.ATT_ReadByTypeRsp,
						        HCIEvtOpCode.ATT_ErrorRsp
					        );

					if(r == null || r.Event == HCIEvtOpCode.ATT_ErrorRsp)
						return null;

					var rsp = new ATT_ReadByTypeRsp(r.Data);

					if(rsp.Status == HCI_StatusCodes.bleProcedureComplete)
						return characteristics;

					if(rsp.Status != HCI_StatusCodes.bleSuccess)
						break;

					foreach(var s in rsp.Values)
						characteristics.Add(s.Handle, s.Data);
				}

				return null;
			}
		}
	}
}
