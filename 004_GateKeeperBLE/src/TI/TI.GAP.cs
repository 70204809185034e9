/*
 * Builds the command that sets one GAP parameter: ToBytes writes a packet-type byte, the opcode
 * and a length, then a one-byte parameter id followed by its two-byte value.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace GateKeeper.BLE.TI
{
    public class GAP_SetParam : IHCISerializable
    {
        public GAP_ParamId ParamId = GAP_ParamId.TGAP_SM_TIMEOUT;

        public ushort ParamValue = 0x0001;

        public byte DataLength
        {
            get
            {
                return 3;
            }
        }

        public HCICmdOpcode OpCodeValue
        {
            get
            {
                return HCICmdOpcode.GAP_SetParam;
            }
        }

        public byte[] ToBytes()
        {
            using (var stream = new MemoryStream())
            {
                // The result is 7 bytes: 0x01, two opcode bytes and DataLength, then the 3
                // parameter bytes. The 16-bit values come from BitConverter and so are in the
                // host's byte order.
                stream.Append((byte)0x01);
                stream.Append(BitConverter.GetBytes((ushort)OpCodeValue));
                stream.Append(DataLength);
                stream.Append((byte)ParamId);
                stream.Append(BitConverter.GetBytes(ParamValue));
                return stream.ToArray();
            }
        }

        public override string ToString()
        {
            return "GAP_SetParam" +
                   "\n\tParamId = " + ParamId.ToString() +
                   "\n\tParamValue = " + ParamValue;
        }
    }
}
