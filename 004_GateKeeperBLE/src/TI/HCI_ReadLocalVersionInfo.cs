/*
 * Encodes the parameterless HCI Read Local Version Information command and decodes its reply into
 * version fields. The request writes packet type 0x01, the opcode and a zero length. The reply
 * constructor reads each field in sequence, so the order of reads must match the reply layout byte
 * for byte.
 */
using System;
using System.IO;
#pragma warning disable IDE0130
namespace GateKeeper.BLE.TI
{
    internal class HCI_ReadLocalVersionInfoRequest : IHCISerializable
    {
        public byte DataLength { get { return 0x00; } }
        public HCICmdOpcode OpCodeValue => HCICmdOpcode.HCIStatus_ReadLocalVersionInfo;

        public byte[] ToBytes()
        {
            using (MemoryStream stream = new MemoryStream())
            {
                stream.Append((byte)0x01);
                stream.Append(BitConverter.GetBytes((ushort)this.OpCodeValue));
                stream.Append(this.DataLength);
                return stream.ToArray();
            }
        }

        public override string ToString()
        {
            return "HCI_ReadLocalVersionInfoRequest";
        }
    }

    internal class HCI_ReadLocalVersionInfo
    {
        public byte NumHciPackets;
        public HCICmdOpcode Opcode;
        public HCI_StatusCodes Status;

        public byte HciVersion;
        public ushort HciRevision;
        public byte LmpPalVersion;
        public ushort ManufacturerName;
        public ushort LmpPalSubversion;

        public HCI_ReadLocalVersionInfo(byte[] data)
        {
            using (MemoryStream replyStream = new MemoryStream(data))
            using (BinaryReader br = new BinaryReader(replyStream))
            {
                // The reply starts with the allowed-packet count, the echoed opcode and the
                // status. The version fields begin only after these four bytes.
                NumHciPackets = br.ReadByte();
                Opcode = (HCICmdOpcode)br.ReadUInt16();
                Status = (HCI_StatusCodes)br.ReadByte();

                HciVersion = br.ReadByte();
                // BinaryReader reads multi-byte values little-endian, so the bytes 0x34 0x12 give
                // 0x1234. A reply shorter than the twelve bytes read here raises
                // EndOfStreamException.
                HciRevision = br.ReadUInt16();
                LmpPalVersion = br.ReadByte();
                ManufacturerName = br.ReadUInt16();
                LmpPalSubversion = br.ReadUInt16();
            }
        }

        /// <summary>
        /// Numeric fields print as plain decimal, so ManufacturerName appears as a raw code.
        /// </summary>
        public override string ToString()
        {
            return $"HCI_ReadLocalVersionInfo\n" +
                $"\tStatus = {this.Status}\n" +
                $"\tHCI Version = {this.HciVersion}\n" +
                $"\tHCI Revision = {this.HciRevision}\n" +
                $"\tLMP/PAL Version = {this.LmpPalVersion}\n" +
                $"\tManufacturer = {this.ManufacturerName}\n" +
                $"\tLMP/PAL Subversion = {this.LmpPalSubversion}";
        }
    }
}
