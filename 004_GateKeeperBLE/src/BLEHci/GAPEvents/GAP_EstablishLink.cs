/*
 * Decodes the link-established event: after the six-byte extended-event header it reads the peer
 * address type, peer address, connection handle, three 16-bit connection parameters and a
 * clock-accuracy byte, 16 payload bytes in all.
 */
using System;
using System.IO;
using System.Linq;
using GateKeeper.BLE.BLEHci.GAPEvents;

namespace GateKeeper.BLE.BLEHci.GAPEvents
{
    class GAP_EstablishLink : HCI_LE_ExtEvent
    {
        public GAP_AddrType DevAddrType { get; set; }
        public byte[] DevAddr { get; set; }
        public UInt16 ConnHandle { get; set; }
        public UInt16 ConnInterval { get; set; }
        public UInt16 ConnLatency { get; set; }
        public UInt16 ConnTimeout { get; set; }
        public byte ClockAccuracy {get; set;}

        public GAP_EstablishLink(byte[] data) : base(data)
        {
            using (MemoryStream ms = new MemoryStream(data.Skip(Length).ToArray()))
            {
                using (BinaryReader br = new BinaryReader(ms))
                {
                    DevAddrType = (GAP_AddrType)br.ReadByte();
                    // Address bytes are stored in the reverse of the order received.
                    DevAddr = br.ReadBytes(6).Reverse().ToArray();
                    // These 16-bit fields use BinaryReader's little-endian reads, so bytes 0x28
                    // 0x00 give 40.
                    ConnHandle = br.ReadUInt16();
                    ConnInterval = br.ReadUInt16();
                    ConnLatency = br.ReadUInt16();
                    ConnTimeout = br.ReadUInt16();
                    ClockAccuracy = br.ReadByte();
                }
            }
        }
    }
}
