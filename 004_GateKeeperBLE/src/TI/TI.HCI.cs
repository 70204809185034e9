/*
 * Helpers and message types for the HCI serial protocol. The MemoryStream extensions write
 * outgoing command bytes, HCI_ReadRSSIRequest serializes an RSSI query for a connection handle,
 * and HCI_ReadRSSI parses the reply. HCIEvent holds a received event and renders it as text by
 * handing its payload to the matching decoder.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using GateKeeper.Common.Extension;

namespace GateKeeper.BLE.TI
{
    internal static class MemoryStreamExtensions
    {
        /// <summary>
        /// Wraps the single byte in an array so both overloads share one write path.
        /// </summary>
        internal static void Append(this MemoryStream stream, byte value)
        {
            Append(stream, new byte[] { value });
        }

        internal static void Append(this MemoryStream stream, byte[] values)
        {
            stream.Write(values, 0, values.Length);
        }

        /// <summary>
        /// Writes the array in reverse, so the last input byte comes first; the caller's array
        /// itself is not reordered.
        /// </summary>
        internal static void AppendLittleEndian(this MemoryStream stream, byte[] values)
        {
            stream.Write(values.Reverse().ToArray(), 0, values.Length);
        }
    }

    internal class HCIEvent
    {
        public HCIEvtCode EventCode;

        public HCIEvtOpCode Event;

        public byte[] Data;

        public override string ToString()
        {
            // Only the two listed event codes are decoded, and for them Event picks the decoder.
            // Any other code, or an Event with no case, falls through to the generic hex dump
            // below.
            switch (EventCode)
            {
                case HCIEvtCode.HCI_NumberOfCompletedPacketsEvent:
                case HCIEvtCode.HCI_LE_ExtEvent:
                    switch (Event)
                    {
                        case HCIEvtOpCode.GAP_HCI_ExtentionCommandStatus:
                            return new GAP_HCI_ExtentionCommandStatus(this.Data).ToString();
                        case HCIEvtOpCode.GAP_DeviceInformation:
                            return new GAP_DeviceInformation(this.Data).ToString();
                        case HCIEvtOpCode.GAP_EstablishLink:
                            return new GAP_EstablishLink(this.Data).ToString();
                        case HCIEvtOpCode.GAP_TerminateLink:
                            return new GAP_TerminateLink(this.Data).ToString();
                        case HCIEvtOpCode.ATT_ReadRsp:
                            return new ATT_ReadRsp(this.Data).ToString();
                        case HCIEvtOpCode.ATT_WriteRsp:
                            return new ATT_WriteRsp(this.Data).ToString();
                        case HCIEvtOpCode.ATT_ErrorRsp:
                            return new ATT_ErrorRsp(this.Data).ToString();
                        case HCIEvtOpCode.ATT_ReadByTypeRsp:
                            return new ATT_ReadByTypeRsp(this.Data).ToString();
                    }
                    break;
            }

            // A null Data prints as an empty dump instead of throwing.
            return "HCIEvent\n\tEventCode = " + this.EventCode.ToString() + "\n\tEvent = " + this.Event.ToString() + "\n\tData = " + BitConverter.ToString(Data ?? new byte[] { });
        }
    }

    internal class HCI_ReadRSSIRequest : IHCISerializable
    {
        public ushort ConnHandle;

        public byte DataLength
        {
            get
            {
                return 2;
            }
        }

        public HCICmdOpcode OpCodeValue
        {
            get
            {
                return HCICmdOpcode.HCIStatus_ReadRSSI;
            }
        }

        /// <summary>
        /// Produces 6 bytes: 0x01, two opcode bytes, length 2, then the two-byte ConnHandle in host
        /// byte order.
        /// </summary>
        public byte[] ToBytes()
        {
            using (var stream = new MemoryStream())
            {
                stream.Append((byte)0x01);
                stream.Append(BitConverter.GetBytes((ushort)OpCodeValue));
                stream.Append(DataLength);
                stream.Append(BitConverter.GetBytes(ConnHandle));
                return stream.ToArray();
            }
        }

        public override string ToString()
        {
            return "HCI_ReadRSSIRequest\n\tConnHandle = " + ConnHandle;
        }
    }

    internal class HCI_ReadRSSI
    {
        public byte Packets;

        public HCICmdOpcode Opcode;

        public HCI_StatusCodes Status;

        public ushort ConnHandle;

        public sbyte RSSI;

        /// <summary>
        /// Expects at least 7 bytes: packet count, two-byte opcode, status, two-byte handle, then
        /// RSSI. BinaryReader reads the multi-byte fields little-endian, and shorter input makes it
        /// throw EndOfStreamException.
        /// </summary>
        public HCI_ReadRSSI(byte[] data)
        {
            using (var stream = new MemoryStream(data))
            using (var reader = new BinaryReader(stream))
            {
                Packets = reader.ReadByte();
                Opcode = (HCICmdOpcode)reader.ReadUInt16();
                Status = (HCI_StatusCodes)reader.ReadByte();
                ConnHandle = reader.ReadUInt16();
                // Subtracting 0x100 and casting to sbyte reinterprets the byte as signed. For
                // example, 0xC4 (196) becomes -60, while a byte below 0x80 keeps its value.
                RSSI = (sbyte)(reader.ReadByte() - 0x100);
            }
        }

        public override string ToString()
        {
            return "HCI_ReadRSSI" +
                   "\n\tPackets = " + Packets +
                   "\n\tOpcode = " + Opcode.ToString() +
                   "\n\tStatus = " + Status.ToString() +
                   "\n\tConnHandle = " + ConnHandle +
                   "\n\tRSSI = " + RSSI;
        }
    }
}
