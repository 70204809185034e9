/*
 * Describes a BLE adapter that opens, scans and connects, and gives each connection back as an
 * IBTDevice.
 */
using System;
using System.Collections.Generic;

namespace GateKeeper.BLE
{
    public interface IBTAdapter : IDisposable
    {
        IEnumerable<IBTDevice> ConnectedDevices { get; }

        bool IsOpen { get; }

        bool IsScanning { get; }

        bool IsConnecting { get; }

        bool Open();

        void Close();

        void DisconnectAll();

        IEnumerable<BTScanResult> Scan();

        void CancelScan();

        /// <summary>
        /// The default timeout is -1. FirmwareUpdater passes 8000 for its reconnects and checks for
        /// a null result.
        /// </summary>
        IBTDevice Connect(BTAddress address, int timeout = -1);

        void CancelConnect();

        BTAdapterType AdapterType{ get; }
    }

    public enum BTAdapterType
    {
        None,
        TI,
        Win10
    }
}
