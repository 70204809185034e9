/*
 * Decodes a read response event: after the six-byte extended-event header comes a connection
 * handle, a length byte and that many value bytes.
 */
using System.IO;
using System.Linq;

namespace GateKeeper.BLE.BLEHci.ATTEvents
{
    class ATT_ReadRsp : HCI_LE_ExtEvent
    {
        public ushort ConnHandle { get; set; }
        public byte PduLen { get; set; }
        public byte[] Value { get; set; }

        public ATT_ReadRsp(byte[] data) : base(data)
        {
            using (MemoryStream ms = new MemoryStream(data.Skip(Length).ToArray()))
            {
                using (BinaryReader br = new BinaryReader(ms))
                {
                    ConnHandle = br.ReadUInt16();
                    PduLen = br.ReadByte();
                    // ReadBytes returns fewer bytes instead of throwing if the event ends early,
                    // so Value may be shorter than PduLen.
                    Value = br.ReadBytes(PduLen);
                }
            }
        }
    }
}
