/*
 * Decodes an error response event: after the six-byte header read by HCI_LE_ExtEvent, it reads the
 * connection handle, the failed request's opcode, the attribute handle and an error code.
 */
using System.IO;
using System.Linq;

namespace GateKeeper.BLE.BLEHci.ATTEvents
{
    class ATT_ErrorRsp : HCI_LE_ExtEvent
    {
        public ushort ConnHandle { get; set; }
        public HCICmdOpcode ReqOpCode { get; set; }
        public ushort Handle { get; set; }
        public HCI_ErrorRspCodes ErrCode { get; set; }

        public ATT_ErrorRsp(byte[] data) : base(data)
        {
            using (MemoryStream ms = new MemoryStream(data.Skip(Length).ToArray()))
            {
                using (BinaryReader br = new BinaryReader(ms))
                {
                    ConnHandle = br.ReadUInt16();
                    // The request opcode takes a single byte here, so only values that fit in the
                    // low byte of an HCICmdOpcode can appear.
                    ReqOpCode = (HCICmdOpcode)br.ReadByte();
                    Handle = br.ReadUInt16();
                    ErrCode = (HCI_ErrorRspCodes) br.ReadByte();
                }
            }
        }
    }
}
