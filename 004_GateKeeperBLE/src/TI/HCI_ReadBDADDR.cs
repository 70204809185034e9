/*
 * Builds the four-byte HCI Read BD_ADDR command and decodes its reply into status and the six-byte
 * device address.
 */
using System;
using System.IO;
using System.Linq;
#pragma warning disable IDE0130
namespace GateKeeper.BLE.TI
{
    internal class HCI_ReadBDADDRRequest : IHCISerializable
    {
        public byte DataLength { get { return 0x00; } }

        public HCICmdOpcode OpCodeValue => HCICmdOpcode.HCIStatus_ReadBDADDR;

        public byte[] ToBytes()
        {
            using (MemoryStream stream = new MemoryStream())
            {
                // 0x01 marks an HCI command packet. The opcode bytes follow in host byte order,
                // then a zero length because the command has no parameters.
                stream.Append((byte)0x01);
                stream.Append(BitConverter.GetBytes((ushort)this.OpCodeValue));
                stream.Append(this.DataLength);
                return stream.ToArray();
            }
        }

        public override string ToString()
        {
            return $"HCI_ReadBDADDRRequest";
        }
    }

    internal class HCI_ReadBDADDR
    {
        public byte Packets;
        public HCICmdOpcode Opcode;
        public HCI_StatusCodes Status;
        public byte[] BDADDR;

        public HCI_ReadBDADDR(byte[] data)
        {
            using (MemoryStream replyStream = new MemoryStream(data))
            using (BinaryReader br = new BinaryReader(replyStream))
            {
                Packets = br.ReadByte();
                Opcode = (HCICmdOpcode)br.ReadUInt16();
                Status = (HCI_StatusCodes)br.ReadByte();
                // The address arrives least significant byte first. Reversing it puts the most
                // significant byte first, so ToString prints it in the usual order. If fewer than
                // six bytes remain, ReadBytes returns what is left instead of throwing.
                BDADDR = br.ReadBytes(6).Reverse().ToArray();
            }
        }

        public override string ToString()
        {
            return $"HCI_ReadBDADDR\n\tStatus = {this.Status}\n\tBDADDR = {BitConverter.ToString(this.BDADDR ?? new byte[0])}";
        }
    }
}
