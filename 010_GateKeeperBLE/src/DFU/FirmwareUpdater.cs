/*
 * Runs a firmware update over BLE in two phases. First it connects to the running application,
 * reads its firmware version, and, for versions in range, asks it through a custom control point
 * to enter DFU mode. Then it reconnects to the same address, checks the bootloader's device name,
 * and drives the control point through start, size, init packet, image upload, validation and
 * activation. Each command that expects a reply clears _receivedNotification before writing, and
 * WaitForNotification then blocks until the notification handler, running on another thread,
 * stores the parsed reply under _locker. Progress is reported through Progress<T>.OnReport at each
 * stage.
 */
using System;
using System.Linq;
using System.Text;
using Serilog;

namespace GateKeeper.BLE.DFU
{
	/// <summary>
	/// ApplicationProgress is a whole percentage and is set only by the per-chunk reports in the
	/// WRITING_FIRMWARE stage; every other report leaves it at 0.
	/// </summary>
	public class FirmwareUpdaterProgressReport
	{
		public enum FirmwareProgressStage
		{
			CONNECTING_TO_APP,
			CHECKING_VERSION,
			INVOKING_DFU,
			CONNECTING_TO_DFU,
			WRITING_APP_SIZE,
			WRITING_INIT_PACKET,
			WRITING_FIRMWARE,
			VALIDATING_IMAGE,
			RESETTING
        }

		public FirmwareProgressStage Stage { get; set;}
		public int ApplicationProgress { get; set; }
	}


	/// <summary>
	/// Because the class derives from Progress&lt;T&gt;, each OnReport goes to the callback passed
	/// to the constructor and to the ProgressChanged handlers. Both are posted to the
	/// synchronization context captured at construction.
	/// </summary>
	public class FirmwareUpdater : Progress<FirmwareUpdaterProgressReport>
	{
		static public readonly Version TARGET_DEVICE_FIRMWARE_VERSION =     new Version("1.5.1");
        static public readonly Version TARGET_DEVICE_FIRMWARE_VERSION_MAX = new Version("1.5.1");
        static public readonly Version TARGET_DEVICE_FIRMWARE_VERSION_MIN = new Version("1.4.7");

		public FirmwareUpdater () : base() { }

		public FirmwareUpdater (Action<FirmwareUpdaterProgressReport> cb) : base(cb) { }

		/// <summary>
		/// The range includes the minimum and excludes the maximum: 1.4.7 and 1.5.0 return true,
		/// while 1.5.1 returns false.
		/// </summary>
		public static bool IsVersionUpgradeable (Version version)
		{
			return version >= TARGET_DEVICE_FIRMWARE_VERSION_MIN && version < TARGET_DEVICE_FIRMWARE_VERSION_MAX;
		}
        
		private IBLEAdapter adapter;

		public void Update (IBLEAdapter bt, BTAddress targetAddress, DFUPackage package)
		{
			adapter = bt;
			IBLEDevice connection = null;

			OnReport(new FirmwareUpdaterProgressReport()
			{
				Stage = FirmwareUpdaterProgressReport.FirmwareProgressStage.CONNECTING_TO_APP
			});
			// Any result, including null, goes to the second overload, which throws on null.
			connection = bt.Connect(targetAddress);

            Update (bt, connection, package);
		}

        public void Update(IBLEAdapter bt, IBLEDevice connection, DFUPackage package)
        {
            adapter = bt;
            // The address is read from connection, so a null connection ends the update here as a
            // failure that the caller sees.
            if (connection == null)
            {
                throw new InvalidOperationException("Unable to connect to device");
            }
            // The address is kept because the same address is used to reconnect once the device
            // has left the application.
            var targetAddress = connection.Address;
            OnReport(new FirmwareUpdaterProgressReport()
            {
                Stage = FirmwareUpdaterProgressReport.FirmwareProgressStage.CHECKING_VERSION
            });
            Version version = null;

			if (connection != null && connection.IsConnected)
			{
				version = GetFirmwareVersion (connection);
                Log.Information("[APP] Found firmware version " + version);
			}

			// Both bounds are inclusive here. A null version, meaning the device was not
			// connected, fails this check under Version's comparison operators.
			if (version >= TARGET_DEVICE_FIRMWARE_VERSION_MIN && version <= TARGET_DEVICE_FIRMWARE_VERSION_MAX)
			{
				// Step 2: Initiate DFU mode
				// This will disconnect us and we will have to reconnect in DFU mode.

                Log.Information("[APP] Finding nordic bootloader service");
                // This is the control point's 16-byte UUID as the application exposes it. The UUID
                // overloads find its handle by lookup instead of using a fixed handle.
                byte [] dfu_cp_uuid_custom = new byte[16] {0, 0, 0x15,0x31, 0x12, 0x12, 0xEF, 0xDE, 0x15,0x23, 0x78, 0x5F, 0xEA, 0xBC, 0xD1, 0x23 };
				OnReport(new FirmwareUpdaterProgressReport()
				{
					Stage = FirmwareUpdaterProgressReport.FirmwareProgressStage.INVOKING_DFU
				});

				// Each failure is only logged, and the code still goes on to reconnect below. An
				// explicit disconnect happens only after a successful start write.
				if (!EnableCPNotifications(connection, dfu_cp_uuid_custom))
				{
					Log.Error("[APP] Couldn't enable control point notification");
				}
				else if (!WriteStartDFU(connection, dfu_cp_uuid_custom))
				{
					Log.Error("[APP] Couldn't start application dfu");
				}
				else
				{
					Log.Warning("[APP] Started application DFU");
					connection.Disconnect();
				}
			}
			else
			{
				Log.Error("[APP] Couldn't get a good firmware version");
			}

			// reconnect in dfu mode
			Log.Warning("[APP] Reconnecting in DFU mode");
			OnReport(new FirmwareUpdaterProgressReport()
			{
				Stage = FirmwareUpdaterProgressReport.FirmwareProgressStage.CONNECTING_TO_DFU
			});
			// This first attempt plus up to five retries, each one second apart, gives at most six
			// connect attempts. The post-increment in the log numbers the failed tries from #0 to
			// #4.
			connection = bt.Connect(targetAddress, 8000); // wait period
			int retries = 0;
			while (retries < 5)
			{
				if (connection != null && connection.IsConnected)
				{
					break;
				}
                Log.Error("[APP] Unable to establish connection in DFU Mode. Try #" + retries++);
                System.Threading.Thread.Sleep(1000);
				connection = bt.Connect(targetAddress, 8000);
			}
			if (connection == null || !connection.IsConnected)
			{
                Log.Error("[APP] Unable to establish connection in DFU Mode.");
                throw new InvalidOperationException("Unable to establish connection in DFU Mode");
            }

            // The bootloader advertises this GAP device name; any other name ends the update
            // with an error.
            if (GetDeviceNameInDFUMode(connection) == "DfuTarg")
            {
                Log.Information("[DFU] Successfully reconnected in bootloader mode");
                var dfu_cp_uuid = (ushort)0x000F; // handle of 0x0010, +1 for gatt converted handle
                ushort dfu_context_uuid = 0x0D; // handle of 0x000E, +1 for gatt conv 

                // Notifications must be on before start, or the control point replies are lost and
                // WaitForNotification times out.
                if (!EnableCPNotifications(connection, dfu_cp_uuid))
                {
                    Log.Error("[DFU] Couldn't enable control point notification");
                    throw new InvalidOperationException("Couldn't enable control point notification");
                }

                // The payload starts with 0x01, which is START_DFU in DFUControlPointOpcode.
                if (!WriteStartDFU(connection, dfu_cp_uuid))
                {
                    Log.Error("[DFU] Couldn't start application dfu");
                    throw new InvalidOperationException("Couldn't start application dfu");
                }
                Log.Warning("[DFU] Started application DFU");
                // From here on, every notification from this connection overwrites _notification
                // and wakes WaitForNotification.
                connection.CharacteristicNotification += Connection_CharacteristicNotification;
                // Packages from DFUPackageProcessor have no softdevice or bootloader, so only the
                // last four bytes of this record are non-zero.
                var appdata = package.PackageLength();
                Log.Warning("[DFU] Writing application size");
                OnReport(new FirmwareUpdaterProgressReport()
                {
                    Stage = FirmwareUpdaterProgressReport.FirmwareProgressStage.WRITING_APP_SIZE
                });
                // The flag is cleared before the write so that an earlier reply cannot end the
                // wait. _notification keeps the previous reply until the handler replaces it.
                _receivedNotification = false;
                connection.WriteCharacteristicValue(dfu_context_uuid, appdata);
                // If the device never answers, the wait times out and the update throws.
                WaitForNotification();
                if (_notification != null)
                {
                    if (_notification.ResponseValue == DFUControlPointResponseValue.SUCCESS)
                    {
                        Log.Warning("[DFU] Application size accepted");
                        // Opcode 0x02 is INITIALIZE_DFU_PARAMETERS. No reply is awaited for this
                        // write, and the flag is cleared only before the 0x02, 0x01 write that
                        // follows the data.
                        connection.WriteCharacteristicValue(dfu_cp_uuid, new byte[2] { 0x02, 0x00 });
                                                                                                      // Step 3: write the init data arg
                        Log.Warning("[DFU] Writing init packet data");
                        OnReport(new FirmwareUpdaterProgressReport()
                        {
                            Stage = FirmwareUpdaterProgressReport.FirmwareProgressStage.WRITING_INIT_PACKET
                        });
                        var initdata = package.InitPacket.ToBytes();
                        var maxindex = initdata.Length;
                        // Writes use 20-byte chunks, the default ATT write payload. A 44-byte init
                        // packet goes out as 20, 20 and 4 bytes.
                        for (int i = 0; i < maxindex; i += 20)
                        {
                            var data = new byte[Math.Min(maxindex - i, 20)];
                            Array.Copy(initdata, i, data, 0, data.Length);
                            connection.WriteCharacteristicValue(dfu_context_uuid, data);
                        }

                        _receivedNotification = false;
                        connection.WriteCharacteristicValue(dfu_cp_uuid, new byte[2] { 0x02, 0x01 });
                        WaitForNotification();
                        if (_notification != null && _notification.ResponseValue == DFUControlPointResponseValue.SUCCESS)
                        {
                            Log.Warning("[DFU] init packet accepted");
                            // Step 4: Begin uploading the main image

                            _receivedNotification = false;
                            // Opcode 0x03 is RECEIVE_FIRMWARE_IMAGE. The flag was cleared just
                            // before this write, so a reply that arrives at any time during the
                            // upload satisfies the wait after the last chunk.
                            connection.WriteCharacteristicValue(dfu_cp_uuid, new byte[1] { 0x03 });

                            Log.Warning("[DFU] Writing application data");
                            OnReport(new FirmwareUpdaterProgressReport()
                            {
                                Stage = FirmwareUpdaterProgressReport.FirmwareProgressStage.WRITING_FIRMWARE
                            });
                            var appimage = package.Application;
                            var maxappindex = appimage.Length;
                            var lastlog = 0;
                            for (int i = 0; i < maxappindex; i += 20)
                            {
                                // The percentage is truncated and reported only when it changes.
                                // For a 1000-byte image, i = 20 reports 2 and i = 980 reports 98.
                                // Because i never reaches the image length, 100 is never reported.
                                var curlog = (int)((double)i / (double)maxappindex * 100);
                                if (lastlog != curlog)
                                {
                                    lastlog = curlog;
                                    OnReport(new FirmwareUpdaterProgressReport()
                                    {
                                        Stage = FirmwareUpdaterProgressReport.FirmwareProgressStage.WRITING_FIRMWARE,
                                        ApplicationProgress = lastlog
                                    });
                                }
                                var data = new byte[Math.Min(maxappindex - i, 20)];
                                Array.Copy(appimage, i, data, 0, data.Length);
                                bool iswritten = false;
                                // Write-without-response is retried while the link stays up, with
                                // no limit on attempts.
                                do
                                {
                                    iswritten = connection.WriteCharacteristicValue(dfu_context_uuid, data, true);
                                } while (!iswritten && connection.IsConnected);
                                if (!iswritten)
                                {
                                    throw new InvalidOperationException("Connection lost while writing application data");
                                }
                            }
                            WaitForNotification();
                            if (_notification != null && _notification.ResponseValue == DFUControlPointResponseValue.SUCCESS)
                            {
                                Log.Warning("[DFU] Validating firmware");
                                // Step 5: Validate the installed image
                                OnReport(new FirmwareUpdaterProgressReport()
                                {
                                    Stage = FirmwareUpdaterProgressReport.FirmwareProgressStage.VALIDATING_IMAGE
                                });
                                _receivedNotification = false;
                                // Opcode 0x04 is VALIDATE_FIRMWARE.
                                connection.WriteCharacteristicValue(dfu_cp_uuid, new byte[1] { 0x04 });
                                WaitForNotification();
                                if (_notification != null && _notification.ResponseValue == DFUControlPointResponseValue.SUCCESS)
                                {
                                    Log.Warning("[DFU] Activating and resetting");
                                    // Step 6: Activate and reboot!!!
                                    connection.WriteCharacteristicValue(dfu_cp_uuid, new byte[1] { 0x05 });
                                    // The activation opcode 0x05 was written just above without
                                    // waiting for a reply. The link is dropped at once, and
                                    // RESETTING is reported after the disconnect.
                                    connection.Disconnect();
                                    OnReport(new FirmwareUpdaterProgressReport()
                                    {
                                        Stage = FirmwareUpdaterProgressReport.FirmwareProgressStage.RESETTING
                                    });

                                }
                                else
                                    throw new InvalidOperationException("Firmware validation failed");
                            }
                            else
                                throw new InvalidOperationException("Application data rejected");
                        }
                        else
                            throw new InvalidOperationException("Init packet rejected");
                    }
                    else
                        throw new Exception();

                }
			}
			else
				throw new InvalidOperationException("Device did not reconnect as the bootloader");
		}

		/// <summary>
		/// These fields hold the last parsed reply, a flag that the handler sets and Update clears
		/// before each awaited write, and the monitor object used by the wait and the handler.
		/// </summary>
		DFUControlPointNotification _notification;
		bool _receivedNotification;
		object _locker = new object();
		/// <summary>
		/// Monitor.Wait releases the lock while waiting and rechecks the flag, which tolerates
		/// spurious wakeups. No reply within 8 s (a connect's wait period) means the device is not
		/// answering or the link is gone, and throws as a lost link does.
		/// </summary>
		void WaitForNotification()
		{
			lock (_locker)
			{
				while (!_receivedNotification)
				{
					if (!System.Threading.Monitor.Wait(_locker, 8000))
						throw new TimeoutException("No answer from the device's control point");
				}
			}
		}

		/// <summary>
		/// The handler does not check CharacteristicHandle, so a notification from any
		/// characteristic counts as the control-point reply. The data needs at least three bytes
		/// for DFUControlPointNotification.
		/// </summary>
		void Connection_CharacteristicNotification(object sender, ValueNotificationEventArgs e)
		{
			lock (_locker)
			{
				_receivedNotification = true;
				var val = new System.Text.StringBuilder("[DFU] Notification ");
				for (int i = 0; i < e.Data.Length; i++)
				{
					val.AppendFormat("[{0}] ", e.Data[i]);
				}
				Log.Warning(val.ToString());
				_notification = new DFUControlPointNotification(e.Data);
				// Pulse wakes the thread blocked in WaitForNotification, which then finds the flag
				// set and returns.
				System.Threading.Monitor.Pulse(_locker);
			}
		}

		/// <summary>
		/// Only the first AttributeValue is used. Its bytes are decoded as UTF-8 and parsed:
		/// "1.5.0" gives 1.5.0, while text with fewer than two numeric parts makes Version.Parse
		/// throw.
		/// </summary>
		static Version GetFirmwareVersion (IBLEDevice connection)
		{
			var val = connection.ReadCharacteristicValue(new byte[] { 0x2A, 0x26 });
			var s = val[0].Data;
            Version version = Version.Parse(Encoding.UTF8.GetString(s));
            return version;
		}

		static string GetDeviceNameInDFUMode (IBLEDevice connection)
		{
			// With TIDevice the value is read at the given handle plus 1, so this reads attribute
			// handle 3. Update compares the result with "DfuTarg".
			var val = connection.ReadCharacteristicValue(2);
			return Encoding.UTF8.GetString(val);
		}

		/// <summary>
		/// This writes the same start payload as the UUID overload below, but at a fixed handle
		/// instead of one found by lookup.
		/// </summary>
		static bool WriteStartDFU(IBLEDevice connection, UInt16 dfuCPHandle)
		{
            return connection.WriteCharacteristicValue(dfuCPHandle, new byte[] { 0x01, 0x04 });
		}

		static bool WriteStartDFU(IBLEDevice connection, byte [] uuid)
		{
            return connection.WriteCharacteristicValue(uuid, new byte[] { 0x01, 0x04 });
		}

		/// <summary>
		/// The code makes up to five attempts and sleeps 100 ms after each one, including a
		/// successful one. Success on the first try returns after about 100 ms, and five failures
		/// take about 500 ms before returning false.
		/// </summary>
		static bool EnableCPNotifications(IBLEDevice connection, byte [] dfuCPHandle)
		{
			bool notifyok = false;
			int attempts = 0;
			do
			{
				attempts++;
				notifyok = connection.EnableCharacteristicNotification(dfuCPHandle);
				System.Threading.Thread.Sleep(100);
			} while (!notifyok && attempts < 5);
			return notifyok;
		}

		static bool EnableCPNotifications(IBLEDevice connection, UInt16 dfuCPHandle)
		{
			bool notifyok = false;
			int attempts = 0;
			do
			{
				attempts++;
				notifyok = connection.EnableCharacteristicNotification(dfuCPHandle);
				System.Threading.Thread.Sleep(100);
			} while (!notifyok && attempts < 5);
			return notifyok;
		}
	}
}
