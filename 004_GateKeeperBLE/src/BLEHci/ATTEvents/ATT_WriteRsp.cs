/*
 * Decodes a write response event, which carries only a connection handle and a PDU length after
 * the six-byte header read by HCI_LE_ExtEvent; no value bytes are read.
 */
using System.IO;
using System.Linq;

namespace GateKeeper.BLE.BLEHci.ATTEvents
{
    class ATT_WriteRsp : HCI_LE_ExtEvent
    {
        public ushort ConnHandle { get; set; }
        // Should always be 0x00.

        public byte PduLen { get; set; }

        public ATT_WriteRsp(byte[] data) : base(data)
        {
            using (MemoryStream ms = new MemoryStream(data.Skip(Length).ToArray()))
            {
                using (BinaryReader br = new BinaryReader(ms))
                {
                    ConnHandle = br.ReadUInt16();
                    PduLen = br.ReadByte();
                }
            }
        }
    }
}
