/*
 * Decodes a command-status event: after the six-byte extended-event header it reads the 16-bit
 * opcode of the reported command, a length byte and that many trailing bytes.
 */
using System.IO;
using System.Linq;
using GateKeeper.BLE.BLEHci.GAPEvents;

namespace GateKeeper.BLE.BLEHci.GAPEvents
{
    class GAP_HCI_ExtentionCommandStatus : HCI_LE_ExtEvent
    {
        public HCICmdOpcode OpCode { get; set; }
        public byte DataLength { get; set; }
        public byte[] Data { get; set; }

        public GAP_HCI_ExtentionCommandStatus(byte[] data) : base(data)
        {
            using (MemoryStream ms = new MemoryStream(data.Skip(Length).ToArray()))
            {
                using (BinaryReader br = new BinaryReader(ms))
                {
                    OpCode = (HCICmdOpcode)br.ReadUInt16();
                    DataLength = br.ReadByte();

                    // With DataLength 0, Data stays null rather than an empty array, so readers
                    // must check for null.
                    if (DataLength > 0)
                    {
                        Data = br.ReadBytes(DataLength);
                    }
                }
            }
        }
    }
}
