using System;
using System.Collections.Generic;
using System.Threading;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Storage.Streams;

namespace GateKeeper.BLE.Win
{
    /// <summary>
    /// Windows 10's own Bluetooth radio through the WinRT advertisement watcher. It only scans:
    /// Connect, CancelConnect and DisconnectAll throw NotImplementedException, and ConnectedDevices
    /// is always empty.
    /// </summary>
    public class WindowsAdapter : IBLEAdapter
    {
        #region Fields

        private BluetoothLEAdvertisementWatcher watcher;

        #endregion Fields

        #region Properties

        public EventHandler<BLEScanData> ScanReceived { get; set; }

        public string Name
        {
            get { return "Windows Bluetooth"; }
        }

        public bool IsConnecting { get; private set; }

        public bool IsScanning { get; private set; }

        public bool IsOpen { get; private set; }

        public bool LastIsOpen { get; set; }

        public IEnumerable<IBLEDevice> ConnectedDevices
        {
            get { return new List<IBLEDevice>(); }
        }

        #endregion Properties

        #region Constructor/Dispose

        public WindowsAdapter()
        {
            watcher = new BluetoothLEAdvertisementWatcher();
            // A zero sampling interval makes the watcher raise Received for every advertisement it
            // hears instead of grouping them over an interval.
            watcher.SignalStrengthFilter.SamplingInterval = new TimeSpan(0);
            // Active scanning sends scan requests, so scan responses arrive as well, which can
            // carry the local name.
            watcher.ScanningMode = BluetoothLEScanningMode.Active;

            watcher.Received += Watcher_Received;
            watcher.Stopped += Watcher_Stopped;
        }

        public void Dispose()
        {
            Close();
        }

        #endregion Constructor/Dispose

        #region Event Handlers

        private void Watcher_Stopped(BluetoothLEAdvertisementWatcher sender, BluetoothLEAdvertisementWatcherStoppedEventArgs args)
        {
            // A normal Stop reports Success and leaves IsOpen alone; only a stop with an error
            // marks the adapter closed.
            IsScanning = false;
            if (args.Error != BluetoothError.Success)
            {
                IsOpen = false;
            }
        }

        private void Watcher_Received(BluetoothLEAdvertisementWatcher sender, BluetoothLEAdvertisementReceivedEventArgs args)
        {
            byte[] manufacturerData = null;

            // Only the first manufacturer data section is kept. The watcher has already split off
            // the company id, as TIAdapter does.
            foreach (var md in args.Advertisement.ManufacturerData)
            {
                manufacturerData = new byte[md.Data.Length];

                using (var reader = DataReader.FromBuffer(md.Data))
                {
                    reader.ReadBytes(manufacturerData);
                    break;
                }
            }

            ScanReceived?.Invoke(this, new BLEScanData()
            {
                Time = DateTime.Now,
                Address = new BTAddress(args.BluetoothAddress),
                RSSI = args.RawSignalStrengthInDBm,
                Name = args.Advertisement.LocalName,
                ManufacturerData = manufacturerData
            });
        }

        #endregion Event Handlers

        #region Methods

        /// <summary>
        /// The radio needs no port, so the candidate ports are ignored.
        /// </summary>
        public bool Open(List<string> ports)
        {
            IsOpen = true;

            watcher.Start();
            // Gives the watcher a short moment to start before the method reports success.
            Thread.Sleep(100);

            return true;
        }

        public void Close()
        {
            watcher.Stop();
            IsScanning = false;
            IsOpen = false;
        }

        public void StartScanning()
        {
            if (!IsOpen)
                return;

            watcher.Start();
            IsScanning = true;
        }

        public void StopScanning()
        {
            watcher.Stop();
        }

        public void DisconnectAll()
        {
            throw new NotImplementedException();
        }

        public IBLEDevice Connect(BTAddress address, int timeout = -1, bool iPhone = false)
        {
            throw new NotImplementedException();
        }

        public void CancelConnect()
        {
            throw new NotImplementedException();
        }

        #endregion Methods
    }
}
