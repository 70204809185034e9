/*
 * Decodes the link-terminated event: after the six-byte extended-event header it reads the
 * little-endian connection handle of the closed link and a one-byte reason code.
 */
using System;
using System.IO;
using System.Linq;
using GateKeeper.BLE.BLEHci.GAPEvents;

namespace GateKeeper.BLE.BLEHci.GAPEvents
{
    class GAP_TerminateLink : HCI_LE_ExtEvent
    {
        public UInt16 ConnHandle { get; set; }
        public GAP_TerminationReason Reason { get; set; }

        public GAP_TerminateLink(byte[] data) : base(data)
        {
            using (MemoryStream ms = new MemoryStream(data.Skip(Length).ToArray()))
            {
                using (BinaryReader br = new BinaryReader(ms))
                {
                    ConnHandle = br.ReadUInt16();
                    Reason = (GAP_TerminationReason)br.ReadByte();
                }
            }
        }
    }
}
