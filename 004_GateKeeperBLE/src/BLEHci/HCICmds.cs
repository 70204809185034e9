using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace GateKeeper.BLE.BLEHci
{
    /// <summary>
    /// HCI commands
    /// </summary>
    /// 
    static class HCICmds
    {
        /// <summary>
        /// HCIStatus_ReadRSSI Command
        /// This function is used to read the potential signal strength of the packet
        /// received by the link between the Central and the Peripheral. The
        /// potential signal strength is an indication of the link quality. The most
        /// negative value -128db means that the link is extremely weak. On the
        /// other end the most positive value 127db means that the link is very
        /// strong.
        /// This command is implemented as a connection handle locking command.
        /// Care should be taken when using it, since no other command associated
        /// with the connection would be candidates to be serviced until the RSSI
        /// reports back.
        /// </summary>
        public class HCIStatus_ReadRSSI
        {
            public HCICmdOpcode opCode
            {
                get
                {
                    return opCodeValue;
                }
            }

            public byte dataLength = 2;
            public HCICmdOpcode opCodeValue = HCICmdOpcode.HCIStatus_ReadRSSI;

            private ushort _connHandle;
            public ushort connHandle
            {
                get { return _connHandle; }
                set { _connHandle = value; }
            }

            /// <summary>
            /// Payload is only the 2-byte connection handle, so the length byte stays 2.
            /// </summary>
            public byte[] ToBytes()
            {
                byte[] data = null;
                using (MemoryStream ms = new MemoryStream())
                {
                    ms.Append((byte)0x01);
                    ms.Append(BitConverter.GetBytes((ushort)opCode));
                    ms.Append(dataLength);
                    ms.Append(BitConverter.GetBytes((ushort)connHandle));
                    data = ms.ToArray();
                }
                return data;
            }

            public Task<List<HCIEvent>> GetRspAsync(EventParser ep2)
            {
                return Task.Run(() => GetRsp(ep2));
            }

            /// <summary>
            /// The connection handle stays locked until the RSSI reply comes back, so other
            /// commands on that link wait until this loop ends or times out.
            /// </summary>
            public List<HCIEvent> GetRsp(EventParser ep2)
            {
                var cts = new System.Threading.CancellationTokenSource();
                bool hcienough = false;
                var hciRsps = new List<HCIEvent>();
                cts.CancelAfter(TimeSpan.FromSeconds(8));
                while (!hcienough)
                {
                    var hcimsg = ep2.GetEvent(cts.Token);
                    if (hcimsg == null)
                    {
                        break;
                    }
                    hciRsps.Add(hcimsg);
                    // The RSSI result comes back as a command-complete event; only one whose
                    // opcode matches this command ends the wait, and other command-complete events
                    // are kept but ignored.
                    if (hcimsg.EventCode == HCIEvtCode.HCI_CommandCompleteEvent &&
                        new HCI_CommandCompleteEvent(hcimsg._data).Opcode == HCICmdOpcode.HCIStatus_ReadRSSI)
                    {
                        hcienough = true;
                    }
                }
                return hciRsps;
            }

        }
    }
}
