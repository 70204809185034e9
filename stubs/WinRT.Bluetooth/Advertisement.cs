// Stands in for the Windows Runtime namespace Windows.Devices.Bluetooth.Advertisement (Windows 10
// SDK). Compile stand-in only: the watcher starts and stops but hears no advertisements.
using System;
using System.Collections.Generic;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Devices.Bluetooth.Advertisement
{
    public enum BluetoothLEScanningMode
    {
        Passive,
        Active
    }

    public enum BluetoothLEAdvertisementWatcherStatus
    {
        Created,
        Started,
        Stopping,
        Stopped,
        Aborted
    }

    public class BluetoothSignalStrengthFilter
    {
        public TimeSpan? SamplingInterval { get; set; }
    }

    public class BluetoothLEManufacturerData
    {
        public ushort CompanyId { get; set; }
        public IBuffer Data { get; set; }
    }

    public class BluetoothLEAdvertisement
    {
        public string LocalName { get; set; }
        public IList<BluetoothLEManufacturerData> ManufacturerData { get; } = new List<BluetoothLEManufacturerData>();
    }

    public class BluetoothLEAdvertisementReceivedEventArgs
    {
        public BluetoothLEAdvertisement Advertisement { get; set; }
        public ulong BluetoothAddress { get; set; }
        public short RawSignalStrengthInDBm { get; set; }
    }

    public class BluetoothLEAdvertisementWatcherStoppedEventArgs
    {
        public BluetoothError Error { get; set; }
    }

    public class BluetoothLEAdvertisementWatcher
    {
        public BluetoothSignalStrengthFilter SignalStrengthFilter { get; set; } = new BluetoothSignalStrengthFilter();
        public BluetoothLEScanningMode ScanningMode { get; set; }
        public BluetoothLEAdvertisementWatcherStatus Status { get; private set; } = BluetoothLEAdvertisementWatcherStatus.Created;

        public event TypedEventHandler<BluetoothLEAdvertisementWatcher, BluetoothLEAdvertisementReceivedEventArgs> Received;
        public event TypedEventHandler<BluetoothLEAdvertisementWatcher, BluetoothLEAdvertisementWatcherStoppedEventArgs> Stopped;

        public void Start()
        {
            Status = BluetoothLEAdvertisementWatcherStatus.Started;
        }

        public void Stop()
        {
            Status = BluetoothLEAdvertisementWatcherStatus.Stopped;
            Stopped?.Invoke(this, new BluetoothLEAdvertisementWatcherStoppedEventArgs { Error = BluetoothError.Success });
        }
    }
}
