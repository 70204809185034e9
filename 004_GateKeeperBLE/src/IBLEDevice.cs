/*
 * Declares a connected Bluetooth LE peripheral whose characteristics are reached either by UUID or
 * by a numeric handle, with value notifications raised through CharacteristicNotification.
 */
using System;
using System.Collections.Generic;

namespace GateKeeper.BLE
{
    public interface IBLEDevice : IDisposable
    {
        event EventHandler<ValueNotificationEventArgs> CharacteristicNotification;

        IBLEAdapter Adapter { get; }

        BTAddress Address { get; }

        bool IsConnected { get; }

        event EventHandler Disconnected;

        bool Disconnect();

        int? ReadRSSI();

        /// <summary>
        /// May return several handles for one UUID; the helpers in GKBLEDevice use only the first.
        /// </summary>
        ushort[] FindCharacteristicHandle(byte[] uuid);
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
