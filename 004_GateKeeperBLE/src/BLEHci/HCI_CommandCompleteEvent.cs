/*
 * Decodes a command-complete event straight after the three-byte HCI header: a packet count, the
 * 16-bit opcode, a status byte and a connection handle.
 */
using System.IO;
using System.Linq;

namespace GateKeeper.BLE.BLEHci
{
    class HCI_CommandCompleteEvent : HCIEvent
    {
        public byte Packets { get; set; }

        /// <summary>
        /// HCI Command that completed successfully
        /// </summary>
        public HCICmdOpcode Opcode { get; set; }

        /// <summary>
        /// Response Status
        /// </summary>
        public HCI_StatusCodes Status { get; set; }

        public ushort ConnHandle { get; set; }

        /// <summary>
        /// Hides HCIEvent.Length, so subclasses such as HCI_ReadRSSICommandComplete that skip
        /// base.Length land after these six payload bytes.
        /// </summary>
        public int Length { get; private set; }

        public HCI_CommandCompleteEvent(byte[] data) : base(data)
        {
            using (MemoryStream ms = new MemoryStream(data.Skip(base.Length).ToArray()))
            {
                using (BinaryReader br = new BinaryReader(ms))
                {
                    Packets = br.ReadByte();
                    Opcode = (HCICmdOpcode)br.ReadUInt16();
                    Status = (HCI_StatusCodes)br.ReadByte();
                    ConnHandle = br.ReadUInt16();
                }
            }
            // 6 payload bytes plus the 3 header bytes gives 9.
            Length = 6 + base.Length;
        }
    }
}
