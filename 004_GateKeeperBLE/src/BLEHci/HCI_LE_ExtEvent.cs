/*
 * Decodes the extended event header that follows the three-byte HCI header: a 16-bit event opcode
 * and a status byte.
 */
using System.IO;
using System.Linq;
using GateKeeper.BLE.BLEHci;

namespace GateKeeper.BLE.BLEHci
{
    class HCI_LE_ExtEvent : HCIEvent
    {
        public HCIEvtOpCode Event { get; set; }
        public HCI_StatusCodes Status { get; set; }
        /// <summary>
        /// Hides HCIEvent.Length; subclasses that skip Length start 6 bytes in, 3 header bytes plus
        /// these 3, at their own payload.
        /// </summary>
        public int Length { get; set; }

        public HCI_LE_ExtEvent(byte[] data) : base(data)
        {

            using (MemoryStream ms = new MemoryStream(data.Skip(base.Length).ToArray()))
            {
                using (BinaryReader br = new BinaryReader(ms))
                {
                    Event = (HCIEvtOpCode)br.ReadUInt16();
                    Status = (HCI_StatusCodes) br.ReadByte();
                }
            }

            Length = base.Length + 3;
        }
    }
}
