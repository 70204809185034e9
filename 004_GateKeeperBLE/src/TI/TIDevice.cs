/*
 * Implements IBTDevice on top of TIAdapter by forwarding each call with this connection's handle.
 * Handle-based methods take a characteristic declaration handle and add 1 to reach its value or 2
 * to reach its notification descriptor. UUID-based methods look up the first matching handle and
 * apply the same offsets. The adapter calls PassNotification to raise CharacteristicNotification,
 * and setting IsConnected from true to false raises Disconnected.
 */
using System;
using System.Collections.Concurrent;

namespace GateKeeper.BLE.TI
{
    internal class TIDevice : IBTDevice
    {
        public IBTAdapter Adapter { get; private set; }

        public BTAddress Address { get; private set; }

        /// <summary>
        /// The connection handle passed to every adapter call. It is not a characteristic handle.
        /// </summary>
        private ushort handle;

        private bool isConnected = false;
        public bool IsConnected
        {
            get { return isConnected; }
            set
            {
                // Raised only on the change from true to false, before the field changes, and with
                // null EventArgs. Setting false again raises nothing.
                if (!value && isConnected == true)
                    Disconnected?.Invoke(this, null);
                isConnected = value;
            }
        }

        public event EventHandler<ValueNotificationEventArgs> CharacteristicNotification;

        public event EventHandler Disconnected;

        /// <summary>
        /// The constructor accepts only a TIAdapter, so this cast is not null for a device built
        /// through it.
        /// </summary>
        private TIAdapter TI { get { return Adapter as TIAdapter; } }

        public TIDevice(TIAdapter adapter, BTAddress address, ushort handle)
        {
            this.handle = handle;

            Adapter = adapter;
            Address = address;

            // Starts connected, and setting true from false raises no event.
            IsConnected = true;
        }

        public void Dispose()
        {
            Disconnect();
        }

        public bool Disconnect()
        {
            // Returns false without calling the adapter. This method never changes IsConnected
            // itself.
            if (IsConnected == false)
                return false;

            return TI.Disconnect(handle);
        }

        public int? ReadRSSI()
        {
            return TI.ReadRSSI(handle);
        }

        public ushort[] FindCharacteristicHandle(byte[] uuid)
        {
            if (uuid == null)
                return null;

            return TI.FindCharacteristicHandle(handle, uuid);
        }

        public byte[] ReadCharacteristicValue(ushort charHandle)
        {
            // Example: a read of 0x0002 reads the value at 0x0003.
            return TI.ReadCharacteristicValue(handle, (ushort)(charHandle + 1));
        }

        public AttributeValue[] ReadCharacteristicValue(byte[] uuid)
        {
            if (uuid == null)
                return null;

            return TI.ReadCharacteristicValue(handle, uuid);
        }

        public bool WriteCharacteristicValue(ushort charHandle, byte[] data, bool command = false)
        {
            if (data == null)
                return false;

            return TI.WriteCharacteristicValue(handle, (ushort)(charHandle + 1), data, command);
        }


        public bool WriteCharacteristicValue(byte[] uuid, byte[] data, bool command = false)
        {
            if (uuid == null || data == null)
                return false;

            // When several handles match, only the first is used.
            var handles = TI.FindCharacteristicHandle(handle, uuid);

            if (handles == null || handles.Length == 0)
                return false;

            return TI.WriteCharacteristicValue(handle, (ushort)(handles[0] + 1), data, command);
        }

        public bool EnableCharacteristicNotification(byte[] uuid)
        {
            if (uuid == null)
                return false;

            var handles = TI.FindCharacteristicHandle(handle, uuid);

            if (handles == null || handles.Length == 0)
                return false;


            // The bytes 0x01, 0x00 are the little-endian descriptor value 0x0001, which turns
            // notifications on.
            return TI.WriteCharacteristicValue(handle, (ushort)(handles[0] + 2), new byte[] { 0x01, 0x00 }, false);
        }

        public bool EnableCharacteristicNotification(ushort charHandle)
        {
            return TI.WriteCharacteristicValue(handle, (ushort)(charHandle + 2), new byte[] { 0x01, 0x00 }, false);
        }

        public bool DisableCharacteristicNotification(ushort charHandle)
        {
            // Two zero bytes write the value 0x0000, which turns notifications off.
            return TI.WriteCharacteristicValue(handle, (ushort)(charHandle + 2), new byte[2], false);
        }


        internal void PassNotification(ushort charHandle, byte[] data)
        {
            // The handle is passed on as given. Handlers run synchronously on the thread that
            // calls this method.
            CharacteristicNotification?.Invoke(this, new ValueNotificationEventArgs { CharacteristicHandle = charHandle, Data = data });
        }
    }
}
