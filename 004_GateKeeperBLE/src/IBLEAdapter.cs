/*
 * Declares a Bluetooth LE adapter: it is opened with a list of port names, reports scan results
 * through the settable ScanReceived handler, and connects to devices by address, returning
 * IBLEDevice instances.
 */
using System;
using System.Collections.Generic;

namespace GateKeeper.BLE
{
    public interface IBLEAdapter : IDisposable
    {
        EventHandler<BLEScanData> ScanReceived { get; set; }
        IEnumerable<IBLEDevice> ConnectedDevices { get; }

        string Name { get; }
        bool IsOpen { get; }
        bool LastIsOpen { get; set; }
        bool IsScanning { get; }
        bool IsConnecting { get; }

        bool Open(List<string> ports);
        void Close();
        void DisconnectAll();
        void StartScanning();
        void StopScanning();
        IBLEDevice Connect(BTAddress address, int timeout = -1, bool iPhone = false);
        void CancelConnect();
    }
}
