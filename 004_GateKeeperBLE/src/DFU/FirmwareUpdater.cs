/*
 * Runs a firmware update on a BLE device in two connections. On the running application it reads
 * the firmware version and, if the version is in range, enables control-point notifications and
 * writes the start-DFU command. It then reconnects to the same address, checks the name the device
 * gives, and runs the bootloader sequence: image sizes, init packet, image data in 20-byte writes,
 * validate, then activate and reset. Notifications arrive through the device event. The handler
 * and WaitForNotification share _receivedNotification and _notification under _locker, and the
 * flag must be cleared before each write whose reply is awaited. Each stage is reported through
 * Progress<T>.OnReport.
 */
using GateKeeper.BLE.DFU;
using log4net;
using System;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;

namespace GateKeeper.BLE.DFU
{
    public class FirmwareUpdater : Progress<FirmwareUpdaterProgressReport>
    {
        /// <summary>
        /// The logger is named after the declaring type, FirmwareUpdater.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public static readonly Version TARGET_DEVICE_FIRMWARE_VERSION = new Version("1.4.7");

        public static readonly Version TARGET_DEVICE_FIRMWARE_VERSION_MAX = new Version("1.4.7");

        public static readonly Version TARGET_DEVICE_FIRMWARE_VERSION_MIN = new Version("1.0.4");

        private IBTAdapter adapter;
        private bool _receivedNotification;
        private DFUControlPointNotification _notification;
        private object _locker = new object();

        public FirmwareUpdater()
        {

        }
        public FirmwareUpdater(Action<FirmwareUpdaterProgressReport> cb)
            :base(cb)
        {

        }

        /// <summary>
        /// The minimum is inclusive and the maximum exclusive. For example, 1.0.4 and 1.4.6 return
        /// true, while 1.0.3 and 1.4.7 return false. Update's own range check includes the maximum.
        /// </summary>
        public static bool IsVersionUpgradeable(Version version)
        {
            return (version >= TARGET_DEVICE_FIRMWARE_VERSION_MIN && version < TARGET_DEVICE_FIRMWARE_VERSION_MAX);
        }

        /// <summary>
        /// Reports CONNECTING_TO_APP, connects to the address, and passes the connection to the
        /// overload that does the rest.
        /// </summary>
        public void Update(IBTAdapter bt, BTAddress targetAddress, DFUPackage package, bool scan = true)
        {
            adapter = bt;
            IBTDevice connection = null;

            scan = false;

            //1 - connect to the apps
            OnReport(new FirmwareUpdaterProgressReport() { Stage = FirmwareUpdaterProgressReport.FirmwareProgressStage.CONNECTING_TO_APP });
            if (scan)
            {
                var res = ScanForDevice(targetAddress, 10);
                bt.CancelScan();

                connection = bt.Connect(res.Address);
            }
            else
            {
                // Connect uses the interface's default timeout of -1 and can return null, which
                // the overload below handles.
                connection = bt.Connect(targetAddress);
            }

            //2 - update
            Update(bt, connection, package);
        }

        public void Update(IBTAdapter bt, IBTDevice connection, DFUPackage package)
        {
            adapter = bt;

            // A null connection ends the update before any further progress report.
            if (connection == null)
            {
                log.Error("[APP] Unable to establish connection");
                return;
            }

            // The address is kept to reconnect in DFU mode below.
            var address = connection.Address;

            //3 - get the connected device firmware version
            Version currentVersion = null;
            OnReport(new FirmwareUpdaterProgressReport() { Stage = FirmwareUpdaterProgressReport.FirmwareProgressStage.CHECKING_VERSION });
            // If the link is down, currentVersion stays null. Version's comparison operators treat
            // null as smaller than any version, so the range check fails and the error branch
            // runs.
            if (connection != null && connection.IsConnected)
            {
                currentVersion = GetFirmwareVersion(connection);
                log.Info($"[APP] Found firmware version {currentVersion}");
            }

            //4 - need an update ?
            if (currentVersion >= TARGET_DEVICE_FIRMWARE_VERSION_MIN && currentVersion <= TARGET_DEVICE_FIRMWARE_VERSION_MAX)
            {
                //5 - find the nordic service
                log.Info("[APP] Finding nordic bootloader service");
                // The same UUID array is used both to enable notifications and to write start DFU.
                // TIDevice looks the handle up again on each call.
                var DFU_CONTROL_POINT_UUID = new byte[] { 0x00, 0x00, 0x15, 0x31, 0x12, 0x12, 0xEF, 0xDE, 0x15, 0x23, 0x78, 0x5F, 0xEA, 0xBC, 0xD1, 0x23 };

                OnReport(new FirmwareUpdaterProgressReport() { Stage = FirmwareUpdaterProgressReport.FirmwareProgressStage.INVOKING_DFU });

                // A failed enable skips the start-DFU write. Only a successful start-DFU write
                // leads to the explicit disconnect.
                if (!EnableCPNotifications(connection, DFU_CONTROL_POINT_UUID))
                {
                    log.Error("[APP] Couldn't enable control point notification");
                } else if (!WriteStartDFU(connection, DFU_CONTROL_POINT_UUID))
                {
                    log.Error("[APP] Couldn't start application dfu");
                }
                else
                {
                    log.Warn("[APP] Started application DFU");

                    connection.Disconnect();
                }
            }
            else
            {
                log.Error("[APP] Couldn't get a good firmware version");
            }

            //4 - reconnect in dfu mode
            log.Warn("[APP] Reconnecting in DFU mode");

            OnReport(new FirmwareUpdaterProgressReport() { Stage = FirmwareUpdaterProgressReport.FirmwareProgressStage.CONNECTING_TO_DFU });

            // The first attempt plus up to five retries, each with an 8000 ms timeout, and a 1 s
            // sleep before each retry. The try number in the log counts up from 0 to 4.
            connection = bt.Connect(address, 8000);

            int i = 0;
            while (i < 5)
            {
                if (connection != null && connection.IsConnected == true)
                    break;

                log.Error("[APP] Unable to establish connection in DFU Mode. Try #" + i++);
                Thread.Sleep(1000);
                connection = bt.Connect(address, 8000);
            }

            if (connection == null || !connection.IsConnected)
            {
                log.Error("[APP] Unable to establish connection in DFU Mode.");
                return;
            }

            // The name must match exactly. Any other name skips the whole bootloader sequence and
            // the method returns with nothing logged.
            if (GetDeviceNameInDFUMode(connection) == "DfuTarg")
            {
                log.Info("[DFU] Successfully reconnected in bootloader mode");

                // These are characteristic declaration handles. TIDevice adds 1 to reach the value
                // and 2 to reach the notification descriptor. So the control point value is
                // written at 0x0010 and its descriptor at 0x0011, and packet data goes to 0x000E.
                ushort dfu_control_point_index = 0x000F;
                ushort dfu_packer_index = 0x000D;

                if (!EnableCPNotifications(connection, dfu_control_point_index))
                {
                    log.Error("[DFU] Couldn't enable control point notification");
                    return;
                }
                else if (!WriteStartDFU(connection, dfu_control_point_index))
                {
                    log.Error("[DFU] Couldn't start application dfu");
                    return;
                }

                log.Warn("[DFU] Started application DFU");

                //enable notification
                connection.CharacteristicNotification += Connection_CharacteristicNotification;


                //Write the size of the firmware to DFU CP characteristic.

                var packageLength = package.PackageLength();

                log.Warn("[DFU] Writing application size");
                OnReport(new FirmwareUpdaterProgressReport() { Stage = FirmwareUpdaterProgressReport.FirmwareProgressStage.WRITING_APP_SIZE });

                // Cleared before the write so that a reply arriving during the write is still
                // counted by the wait.
                _receivedNotification = false;
                connection.WriteCharacteristicValue(dfu_packer_index, packageLength);
                // Waits up to 8 s for some notification to arrive.
                WaitForNotification();

                // A timeout leaves _notification null and the method ends. Only the opcode's
                // result is checked, not which request it answers.
                if (_notification != null)
                {
                    if (_notification.ResponseValue == DFUControlPointResponseValue.SUCCESS)
                    {
                        log.Warn("[DFU] Application size accepted");

                        //3.Write initialize DFU Parameters
                        connection.WriteCharacteristicValue(dfu_control_point_index, new byte[] { 0x02, 0x00 });

                        //4.Write Init DFU Parameters
                        log.Warn("[DFU] Writing init packet data");
                        OnReport(new FirmwareUpdaterProgressReport() { Stage = FirmwareUpdaterProgressReport.FirmwareProgressStage.WRITING_INIT_PACKET });

                        //send the packetdata
                        var initBytes = package.InitPacket.ToBytes();
                        var initLength = initBytes.Length;
                        // 20 bytes fills one write at the default 23-byte ATT MTU. For example, a
                        // 44-byte init packet (one softdevice) is sent as 20, 20 and 4 bytes.
                        for (int j = 0; j < initLength; j += 20)
                        {
                            var length = Math.Min(initLength - j, 20);
                            var buffer = new byte[length];
                            Array.Copy(initBytes, j, buffer, 0, buffer.Length);
                            connection.WriteCharacteristicValue(dfu_packer_index, buffer);
                        }

                        _receivedNotification = false;
                        connection.WriteCharacteristicValue(dfu_control_point_index, new byte[] { 0x02, 0x01 });
                        WaitForNotification();
                        if (_notification != null && _notification.ResponseValue == DFUControlPointResponseValue.SUCCESS)
                        {
                            log.Warn("[DFU] init packet accepted");
                            // Cleared before the RECEIVE_FIRMWARE_IMAGE opcode (0x03), so any
                            // notification during streaming ends the wait at the end straight
                            // away.
                            _receivedNotification = false;

                            //9.Writing DFU firmware
                            connection.WriteCharacteristicValue(dfu_control_point_index, new byte[] { 0x03 });

                            log.Warn("[DFU] Writing application data");
                            OnReport(new FirmwareUpdaterProgressReport() { Stage = FirmwareUpdaterProgressReport.FirmwareProgressStage.WRITING_FIRMWARE });
                            byte[] fw = package.Application;

                            var totallength = fw.Length;

                            var lastprogress = 0;
                            for (int j = 0; j < totallength; j += 20)
                            {
                                // A report is sent only when the whole percentage changes, so j =
                                // 0 (0%) reports nothing. For a 1000-byte image, j = 20 reports 2,
                                // and the last report is 98 at j = 980, because j never reaches
                                // the total.
                                var progress = (int)(((double)j / (double)totallength) * 100.0);
                                if(lastprogress != progress)
                                {
                                    lastprogress = progress;
                                    OnReport(new FirmwareUpdaterProgressReport()
                                    {
                                        Stage = FirmwareUpdaterProgressReport.FirmwareProgressStage.WRITING_FIRMWARE,
                                        ApplicationProgress = lastprogress
                                    });
                                }

                                var length = Math.Min(totallength - j, 20);
                                var buffer = new byte[length];
                                Array.Copy(fw, j, buffer, 0, buffer.Length);

                                // Write without response is retried with no limit until the
                                // adapter accepts it, as long as the link stays up.
                                while (true)
                                {
                                    var ret = connection.WriteCharacteristicValue(dfu_packer_index, buffer, true);
                                    if (ret)
                                        break;
                                    if (!connection.IsConnected)
                                    {
                                        log.Error("[DFU] Connection lost while writing application data");
                                        return;
                                    }
                                }
                            }
                            // The handler replaces _notification on every notification, so the
                            // value checked here is whatever arrived last.
                            WaitForNotification();

                            if (_notification != null && _notification.ResponseValue == DFUControlPointResponseValue.SUCCESS)
                            {
                                log.Warn("[DFU] Validating firmware");
                                OnReport(new FirmwareUpdaterProgressReport() { Stage = FirmwareUpdaterProgressReport.FirmwareProgressStage.VALIDATING_IMAGE });

                                _receivedNotification = false;
                                // Opcode 0x04 is VALIDATE_FIRMWARE. The flag is cleared first, as
                                // with the earlier requests.
                                connection.WriteCharacteristicValue(dfu_control_point_index, new byte[] { 0x04 });
                                WaitForNotification();
                                if (_notification != null && _notification.ResponseValue == DFUControlPointResponseValue.SUCCESS)
                                {
                                    log.Warn("[DFU] Activating and resetting");
                                    // Opcode 0x05 is ACTIVATE_IMAGE_AND_RESET. Its return value is
                                    // not checked, and the link is dropped at once.
                                    connection.WriteCharacteristicValue(dfu_control_point_index, new byte[] { 0x05 });

                                    connection.Disconnect();
                                    // RESETTING is reported only on this path. Every other exit
                                    // returns without a final stage report.
                                    OnReport(new FirmwareUpdaterProgressReport() { Stage = FirmwareUpdaterProgressReport.FirmwareProgressStage.RESETTING });
                                    return;
                                }
                            }
                        }
                    }
                    else
                    {
                        // Thrown only when the size step gets a reply whose result is not SUCCESS.
                        throw new Exception();
                    }

                }
            }
        }

        /// <summary>
        /// Pairs with Monitor.Pulse in the handler. The loop guards against spurious wakeups, and
        /// the flag covers a pulse sent before waiting. No reply within 8 s (a connect's wait
        /// period) leaves no notification, so the checks after the wait end the update.
        /// </summary>
        private void WaitForNotification()
        {

            // Monitor.Wait releases _locker while blocked and takes it back before returning. If
            // the flag is already set on entry, the method returns at once with the current
            // notification.
            lock (_locker)
            {
                while (!_receivedNotification)
                {
                    // Each wake-up without the flag set starts a new 8 s wait. Clearing
                    // _notification on timeout stops an earlier SUCCESS from passing as this
                    // step's answer.
                    if (!Monitor.Wait(_locker, 8000))
                    {
                        _notification = null;
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Takes the same lock as the waiter, so the flag and the notification are always set
        /// together before the pulse.
        /// </summary>
        private void Connection_CharacteristicNotification(object sender, ValueNotificationEventArgs e)
        {
            lock (_locker)
            {
                _receivedNotification = true;

                var dump = new StringBuilder("[DFU] Notification ");
                for (int i = 0; i < e.Data.Length; i++)
                    dump.AppendFormat("[{0}] ", e.Data[i]);
                log.Warn(dump.ToString());

                //parse the notification
                _notification = new DFUControlPointNotification(e.Data);

                //notify anyone wainting
                Monitor.Pulse(_locker);
            }
        }
        /// <summary>
        /// 0x2A26 is the standard Firmware Revision String characteristic. The first value read is
        /// decoded as UTF-8 text.
        /// </summary>
        private static Version GetFirmwareVersion(IBTDevice connection)
        {
            //Get the version from hardware
            var CHARACTERISTIC_FIRMWARE_REVISION_UUID = new byte[] { 0x2A, 0x26 };

            var versionBytes = connection.ReadCharacteristicValue(CHARACTERISTIC_FIRMWARE_REVISION_UUID)[0].Data;
            // Version.Parse needs at least major.minor, such as "1.4.7". Any other text throws,
            // and the exception leaves Update.
            var v = Version.Parse(Encoding.UTF8.GetString(versionBytes));

            return v;
        }

        private static string GetDeviceNameInDFUMode(IBTDevice connection)
        {
            // Handle 0x0002 is a declaration handle, so TIDevice reads the value at 0x0003.
            var versionBytes = connection.ReadCharacteristicValue(0x0002);
            return Encoding.UTF8.GetString(versionBytes);
        }

        private static bool WriteStartDFU(IBTDevice connection, ushort dfuCPHandle)
        {
            // The first byte 0x01 is the START_DFU opcode.
            return connection.WriteCharacteristicValue(dfuCPHandle, new byte[] { 0x01, 0x04 });
        }

        private static bool WriteStartDFU(IBTDevice connection, byte[] uuid)
        {
            return connection.WriteCharacteristicValue(uuid, new byte[] { 0x01, 0x04 });
        }

        /// <summary>
        /// Up to five attempts, each followed by a 100 ms sleep, including after success. The worst
        /// case is about 500 ms.
        /// </summary>
        private static bool EnableCPNotifications(IBTDevice connection, byte[] dfuCPHandle)
        {
            var ret = false;
            var i = 0;
            do
            {
                i++;
                ret = connection.EnableCharacteristicNotification(dfuCPHandle);
                Thread.Sleep(100);
            } while ((ret == false) && (i < 5));

            return ret;
        }
        private static bool EnableCPNotifications(IBTDevice connection, ushort dfuCPHandle)
        {
            var ret = false;
            var i = 0;
            do
            {
                i++;
                ret = connection.EnableCharacteristicNotification(dfuCPHandle);
                Thread.Sleep(100);
            } while ((ret == false) && (i < 5));

            return ret;
        }


        /// <summary>
        /// Runs up to the given number of scans and returns the first result whose address equals
        /// the target, or null when none does.
        /// </summary>
        private BTScanResult ScanForDevice(BTAddress targetAddress, int iterations)
        {
            BTScanResult found = null;

            int i = 0;
            do
            {
                i++;
                var devices = adapter.Scan();
                foreach (var device in devices)
                {
                    var info = string.Format("[SCAN] {0} - {1}", device.Address, device.Data);
                    log.Info(info);

                    if (device.Address == targetAddress)
                    {
                        found = device;
                        break;
                    }
                }
            } while (found == null && i < iterations);

            return found;
        }
    }
}
