/*
 * Decodes a notification event: after the six-byte extended-event header it reads a connection
 * handle and a PDU length, then, only when that length is nonzero, a two-byte attribute handle and
 * the remaining value bytes.
 */
using System.IO;
using System.Linq;

namespace GateKeeper.BLE.BLEHci.ATTEvents
{
    class ATT_HandleValueNotification : HCI_LE_ExtEvent
    {
        public ushort ConnHandle { get; set; }
        public byte PduLen { get; set; }
        public ushort Handle { get; set; }
        public byte[] Data { get; set; }

        public ATT_HandleValueNotification(byte[] data) : base(data)
        {
            using (MemoryStream ms = new MemoryStream(data.Skip(Length).ToArray()))
            {
                using (BinaryReader br = new BinaryReader(ms))
                {
                    ConnHandle = br.ReadUInt16();
                    PduLen = br.ReadByte();
                    // With PduLen 0 the handle stays 0 and Data stays null.
                    if(PduLen > 0)
                    {
                        Handle = br.ReadUInt16();
                        // PduLen counts the handle too: PduLen 5 gives the handle plus 3 value
                        // bytes; PduLen 1 gives a negative count, which ReadBytes rejects with an
                        // exception.
                        Data = br.ReadBytes(PduLen - 2);
                    }
                }
            }
        }
    }
}
