/*
 * Carry a characteristic handle with its bytes, for notifications and for reads by UUID.
 */
using System;

namespace GateKeeper.BLE
{
    public class ValueNotificationEventArgs : EventArgs
    {
        public ushort CharacteristicHandle { get; set; }
        public byte[] Data { get; set; }
    }

    public class AttributeValue
    {
        public ushort Handle { get; set; }
        public byte[] Data { get; set; }
    }
}
