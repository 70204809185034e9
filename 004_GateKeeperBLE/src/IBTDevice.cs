/*
 * Describes one BLE connection. Characteristics are addressed either by UUID, with a lookup on the
 * device, or by a ushort declaration handle.
 */
using System;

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

        ushort[] FindCharacteristicHandle(byte[] uuid);

        AttributeValue[] ReadCharacteristicValue(byte[] uuid);

        byte[] ReadCharacteristicValue(ushort handle);

        /// <summary>
        /// When command is true, the updater treats the write as write-without-response and retries
        /// it until it returns true.
        /// </summary>
        bool WriteCharacteristicValue(byte[] uuid, byte[] data, bool command = false);


        bool WriteCharacteristicValue(ushort charHandle, byte[] data, bool command = false);


        bool EnableCharacteristicNotification(byte[] handle);

        bool EnableCharacteristicNotification(ushort handle);

        bool DisableCharacteristicNotification(ushort handle);
    }
}
