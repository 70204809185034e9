/*
 * Adapts the Windows BLE advertisement watcher to IBTAdapter for scanning. The watcher's Received
 * handler turns each advertisement into a BTScanResult, queues it and signals an AutoResetEvent.
 * Scan waits on that event and yields the queued results for up to five seconds. Open and Close
 * start and stop the watcher, and a watcher stop with an error clears IsOpen.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Storage.Streams;

namespace GateKeeper.BLE.Win10
{
    internal class Win10Adapter : IBTAdapter
    {
        #region Constants

        private const ushort COMPANY_ID = 0xABCD;

        #endregion Constants

        #region Fields

        private BluetoothLEAdvertisementWatcher watcher;
        /// <summary>
        /// Filled by Watcher_Received on the watcher's thread and drained by Scan, which swaps in a
        /// fresh queue on each run.
        /// </summary>
        private ConcurrentQueue<BTScanResult> scans;
        /// <summary>
        /// Set once per received advertisement, so Scan can wake up without polling the queue.
        /// </summary>
        private AutoResetEvent scanResetEvent;
        /// <summary>
        /// Makes Scan enumerations on different threads run one at a time.
        /// </summary>
        private object scanConnectLock;

        #endregion Fields

        #region Events

        public EventHandler<String> DebugHandler { get; set; }

        public EventHandler<Exception> ErrorHandler { get; set; }

        #endregion Events

        #region Properties

        public bool IsConnecting { get; private set; }

        public bool IsScanning { get; private set; }

        public bool IsOpen { get; private set; }

        public BTAdapterType AdapterType
        {
            get
            {
                return BTAdapterType.Win10;
            }
        }

        public IEnumerable<IBTDevice> ConnectedDevices
        {
            get
            {
                // Returns a new empty list on every call.
                return new List<IBTDevice>();
            }
        }

        #endregion Properties

        #region Constructor/Destructor/Dispose

        public Win10Adapter()
        {
            watcher = new BluetoothLEAdvertisementWatcher();
            scans = new ConcurrentQueue<BTScanResult>();
            scanResetEvent = new AutoResetEvent(false);
            scanConnectLock = new object();
            watcher.SignalStrengthFilter.SamplingInterval = new TimeSpan(0);
            // Active mode asks devices for scan responses as well as their advertisements.
            watcher.ScanningMode = BluetoothLEScanningMode.Active;

            watcher.Received += Watcher_Received;
            watcher.Stopped += Watcher_Stopped;
        }

        #endregion Constructor/Destructor/Dispose

        #region Event Handlers

        private void Watcher_Stopped(BluetoothLEAdvertisementWatcher sender, BluetoothLEAdvertisementWatcherStoppedEventArgs args)
        {
            // A stop without an error leaves IsOpen unchanged; only an error clears it here.
            if (args.Error != BluetoothError.Success)
            {
                IsOpen = false;
            }
        }

        private void Watcher_Received(BluetoothLEAdvertisementWatcher sender, BluetoothLEAdvertisementReceivedEventArgs args)
        {
            byte[] manufacturerData = null;
            ushort cid = 0;

            // Only the first manufacturer-data section is read, because the break leaves the loop
            // after it. If there is none, Data stays null and ManufacturerID stays 0.
            foreach (var md in args.Advertisement.ManufacturerData)
            {
                manufacturerData = new byte[md.Data.Length];

                using (var reader = DataReader.FromBuffer(md.Data))
                {
                    reader.ReadBytes(manufacturerData);
                    cid = md.CompanyId;
                    break;
                }
            }

            var scan = new BTScanResult()
            {
                Time = DateTime.Now,
                Address = new BTAddress(args.BluetoothAddress),
                Data = manufacturerData,
                ManufacturerID = cid,
                ManufacturerData = manufacturerData,
                RSSI = args.RawSignalStrengthInDBm,
                Name = args.Advertisement.LocalName,
            };

            scans.Enqueue(scan);

            scanResetEvent.Set();
        }

        #endregion Event Handlers

        #region Methods

        public void Dispose()
        {
            Close();
        }

        public bool Open()
        {
            IsOpen = true;

            watcher.Start();
            // Gives the watcher a short time to start before returning; Open always returns true.
            Thread.Sleep(100);

            return true;
        }

        public void Close()
        {
            watcher.Stop();
            IsOpen = false;
        }

        public void DisconnectAll()
        {
            throw new NotImplementedException();
        }

        public IBTDevice Connect(BTAddress address, int timeout = -1)
        {
            throw new NotImplementedException();
        }

        public void CancelConnect()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// As an iterator, this runs nothing until enumeration begins, and it holds the lock for as
        /// long as enumeration is in progress.
        /// </summary>
        public IEnumerable<BTScanResult> Scan()
        {
            lock (scanConnectLock)
            {
                var scanStartTime = DateTime.Now;
                scans = new ConcurrentQueue<BTScanResult>();
                // Clears any signal left over from earlier advertisements, because their queue was
                // just replaced.
                scanResetEvent.Reset();
                watcher.Start();
                BTScanResult res;

                // Ends after five seconds or as soon as the watcher stops, for example through
                // CancelScan or an error. Each wait lasts at most 100 ms, so both conditions are
                // checked again regularly.
                while (watcher.Status != BluetoothLEAdvertisementWatcherStatus.Stopped && (DateTime.Now - scanStartTime).TotalSeconds < 5)
                {
                    if (scanResetEvent.WaitOne(100))
                    {
                        while (scans.TryDequeue(out res))
                        {
                            yield return res;
                        }
                    }
                }
                // Runs once the loop ends, so it also stops a watcher that Open had started.
                watcher.Stop();

                yield break;
            }
        }

        public void CancelScan()
        {
            watcher.Stop();
        }

        #endregion Methods
    }
}
