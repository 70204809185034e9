/*
 * Holds one received advertisement: when and from which address it came, its signal strength, the
 * raw bytes and fields taken from them. ToString shows only time, address and RSSI.
 */
using System;

namespace GateKeeper.BLE
{
    public class BTScanResult
    {
        public DateTime Time { get; set; }
        public BTAddress Address { get; set; }
        public int RSSI { get; set; }
        public byte[] Data { get; set; }

        public sbyte TxPower { get; set; }
        public string Name { get; set; }
        public ushort ManufacturerID { get; set; }
        public byte[] ManufacturerData { get; set; }
        public byte[] ServiceUUID { get; set; }

        public override string ToString()
        {
            return $"{Time.ToString()}, {Address.ToString()}, {RSSI.ToString()}";
        }
    }
}
