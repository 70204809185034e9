/*
 * Declares a Bluetooth adapter: opening and closing it, scanning with results delivered through
 * the ScanReceived delegate, and connecting to a BTAddress with an optional timeout, or cancelling
 * a connection in progress.
 */
using System;
using System.Collections.Generic;

namespace GateKeeper.BLE
{
    public interface IBTAdapter : IDisposable
    {
        EventHandler<BTScanResult> ScanReceived { get; set; }

        IEnumerable<IBTDevice> ConnectedDevices { get; }

        string Name { get; }
        bool IsOpen { get; }
        bool IsScanning { get; }
        bool IsConnecting { get; }

        bool Open();
        void Close();
        void DisconnectAll();

        void StartScanning();
        void StopScanning();

        IBTDevice Connect(BTAddress address, int timeout = -1, bool iPhone = false);
        void CancelConnect();
    }
}
