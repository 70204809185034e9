/*
 * Decodes the discovery-complete event: after the six-byte extended-event header a count byte says
 * how many fixed eight-byte device records follow, and each record is passed to the nested
 * DiscoveryEvent, which splits it into event type, address type and address.
 */
using System.IO;
using System.Linq;
using GateKeeper.BLE.BLEHci.GAPEvents;

namespace GateKeeper.BLE.BLEHci.GAPEvents
{
    class GAP_DeviceDiscoveryDone : HCI_LE_ExtEvent
    {
        public byte NumDevs { get; set; }
        public DiscoveryEvent[] Devs { get; set; }

        public GAP_DeviceDiscoveryDone(byte[] data) : base(data)
        {
            using (MemoryStream ms = new MemoryStream(data.Skip(Length).ToArray()))
            {
                using (BinaryReader br = new BinaryReader(ms))
                {
                    NumDevs = br.ReadByte();
                    // NumDevs 2 consumes 16 bytes; NumDevs 0 leaves an empty array. A truncated
                    // record makes DiscoveryEvent's byte reads throw.
                    Devs = new DiscoveryEvent[NumDevs];
                    for (int i = 0; i < NumDevs; i++)
                    {
                        Devs[i] = new DiscoveryEvent(br.ReadBytes(8));
                    }
                }
            }
        }

        public class DiscoveryEvent
        {
            public GAP_EventType GAPEventType { get; set; }
            public GAP_AddrType AddrType { get; set; }
            public byte[] Addr { get; set; }

            public DiscoveryEvent(byte[] data)
            {
                using (MemoryStream ms = new MemoryStream(data.ToArray()))
                {
                    using (BinaryReader br = new BinaryReader(ms))
                    {
                        GAPEventType = (GAP_EventType) br.ReadByte();
                        AddrType = (GAP_AddrType)br.ReadByte();
                        // The six address bytes are stored in the reverse of the order received.
                        Addr = br.ReadBytes(6).Reverse().ToArray();
                    }
                }
            }
        }
    }
}
