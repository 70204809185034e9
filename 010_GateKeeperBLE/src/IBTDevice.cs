/*
 * Declares one connected peripheral, with its link state, disconnection and RSSI. Characteristics
 * can be addressed either by UUID bytes or by a ushort handle, for lookup, reads, writes and
 * notification switching. Incoming values arrive through CharacteristicNotification, and loss of
 * the link is raised through Disconnected.
 */
using System;
using System.Collections.Generic;

namespace GateKeeper.BLE
{
    public interface IBTDevice : IDisposable
    {
        IBTAdapter Adapter { get; }
        BTAddress Address { get; }
        bool IsConnected { get; }

        event EventHandler<ValueNotificationEventArgs> CharacteristicNotification;
        event EventHandler Disconnected;

        bool Disconnect();
        int? ReadRSSI();

        ushort [] FindCharacteristicHandle(byte [] uuid);
        AttributeValue[] ReadCharacteristicValue(byte[] uuid);

        byte[] ReadCharacteristicValue(ushort handle);

        bool WriteCharacteristicValue(byte[] uuid, byte[] data, bool command = false);
        bool WriteCharacteristicValue(ushort handle, byte[] data, bool command = false);

        bool EnableCharacteristicNotification(byte[] handle);

        Dictionary<ushort, byte[]> DiscoverAllCharacteristics(ushort handle);
        bool EnableCharacteristicNotification(ushort handle);
        bool DisableCharacteristicNotification(ushort handle);
    }
}
