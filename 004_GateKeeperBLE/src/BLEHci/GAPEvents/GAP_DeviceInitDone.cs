/*
 * Decodes the device-initialisation-complete event: after the six-byte extended-event header come
 * a six-byte address, a packet length, a packet count and two 16-byte keys, 41 payload bytes in
 * all.
 */
using System.IO;
using System.Linq;
using GateKeeper.BLE.BLEHci.GAPEvents;

namespace GateKeeper.BLE.BLEHci.GAPEvents
{
    class GAP_DeviceInitDone : HCI_LE_ExtEvent
    {
        public byte[] DevAddr { get; set; }
        public ushort DataPacketLength { get; set; }
        public byte NumDataPackets { get; set; }
        public byte[] IRK { get; set; }
        public byte[] CSRK { get; set; }


        public GAP_DeviceInitDone(byte[] data) : base(data)
        {
            using (MemoryStream ms = new MemoryStream(data.Skip(Length).ToArray()))
            {
                using (BinaryReader br = new BinaryReader(ms))
                {
                    // This address is kept in the order received, not reversed as in the scan and
                    // link events.
                    DevAddr = br.ReadBytes(6);
                    // Uses the byte-swapping overload, so on a little-endian host the first byte
                    // becomes the high byte.
                    DataPacketLength = br.ReadUInt16(true);
                    NumDataPackets = br.ReadByte();
                    IRK = br.ReadBytes(16);
                    CSRK = br.ReadBytes(16);
                }
            }
        }
    }
}
