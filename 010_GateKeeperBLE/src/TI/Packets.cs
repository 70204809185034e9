/*
 * Builds and parses byte-level HCI packets for a TI BLE link and renders them as text. HCIEvent
 * holds a received event's codes and raw payload and, for the codes it recognises, hands the
 * payload to a typed parser whose ToString it returns. HCI_ReadRSSIRequest serialises a read-RSSI
 * command through the MemoryStream Append helpers below. HCI_ReadRSSI reads the matching reply
 * field by field with a BinaryReader.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using GateKeeper.Common;

namespace GateKeeper.BLE.TI
{
    /// <summary>
    /// Carries one received event: EventCode selects the outer kind, Event the sub-event, and Data
    /// the bytes left for the typed parsers.
    /// </summary>
    internal class HCIEvent
    {
        public HCIEvtCode EventCode;
        public HCIEvtOpCode Event;
        public byte[] Data;

        public override string ToString()
        {
            // Only the two listed event codes get decoded; for them the inner switch picks a
            // parser by Event, and any other Event breaks out to the generic dump below. Data is
            // passed to the parsers as it stands, so a null payload reaches their constructors.
            switch (EventCode)
            {
                case HCIEvtCode.HCI_NumberOfCompletedPacketsEvent:
                case HCIEvtCode.HCI_LE_ExtEvent:
                    switch (Event)
                    {
                        case HCIEvtOpCode.GAP_HCI_ExtentionCommandStatus:      /* HCI Extension - Extension Command Status */
                            return new GAP_HCI_ExtentionCommandStatus(Data).ToString();


                        case HCIEvtOpCode.GAP_DeviceInformation:               /* HCI Extension - Device Information */
                            return new GAP_DeviceInformation(Data).ToString();

                        case HCIEvtOpCode.GAP_EstablishLink:            /* HCI Extension - Establish Link */
                            return new GAP_EstablishLink(Data).ToString();

                        case HCIEvtOpCode.GAP_TerminateLink:            /* HCI Extension - Terminate Link */
                            return new GAP_TerminateLink(Data).ToString();

                        case HCIEvtOpCode.ATT_ReadRsp:                  /* ATT READ RESPONSE (Vol 3, Part F 3.4.4.3) */
                            return new ATT_ReadRsp (Data).ToString ();

                        case HCIEvtOpCode.ATT_WriteRsp:                 /* ATT WRITE RESPONSE (Vol 3, Part F 3.4.5.4) */
                            return new ATT_WriteRsp(Data).ToString();

                        case HCIEvtOpCode.ATT_ErrorRsp:
                            return new ATT_ErrorRsp(Data).ToString();

                        case HCIEvtOpCode.ATT_ReadByTypeRsp:
                            return new ATT_ReadByTypeRsp(Data).ToString();
                    }
                    break;
            }

            // Generic text for everything not decoded above; a null Data prints as an empty hex
            // string instead of throwing.
            return
$"HCIEvent\n" +
$"\tEventCode = {EventCode}\n" +
$"\tEvent = {Event}\n" +
$"\tData = {BitConverter.ToString(Data ?? new byte[] { })}";
        }
    }


    /// <summary>
    /// Serialises a read-RSSI command for one connection handle.
    /// </summary>
    class HCI_ReadRSSIRequest : IHCISerializable
    {
        public ushort ConnHandle;

        public byte DataLength
        {
            get { return 2; }
        }

        public HCICmdOpcode OpCodeValue
        {
            get { return HCICmdOpcode.HCIStatus_ReadRSSI; }
        }

        /// <summary>
        /// The output is 6 bytes: the 0x01 packet type, the two-byte opcode from BitConverter in
        /// host byte order, the one-byte parameter length, then the two-byte ConnHandle. DataLength
        /// must stay equal to the size of the parameters appended after it.
        /// </summary>
        public byte[] ToBytes()
        {
            using (var ms = new MemoryStream())
            {
                ms.Append((byte)0x01);
                
                ms.Append(BitConverter.GetBytes((UInt16)OpCodeValue));
                ms.Append(DataLength);

                ms.Append(BitConverter.GetBytes(ConnHandle));
                return ms.ToArray();
            }
        }

        public override string ToString()
        {
            return $"HCI_ReadRSSIRequest\n" +
                   $"\tConnHandle = {ConnHandle}";
        }
    }

    class HCI_ReadRSSI
    {
        public byte Packets;
        public HCICmdOpcode Opcode;
        public HCI_StatusCodes Status;
        public ushort ConnHandle;
        public sbyte RSSI;

        /// <summary>
        /// Fields are read in wire order, and BinaryReader takes each UInt16 as little-endian; the
        /// layout needs 7 bytes, and a shorter payload makes the reader throw EndOfStreamException.
        /// </summary>
        public HCI_ReadRSSI (byte[] data)
        {
            using (var ms = new MemoryStream (data))
            using (var reader = new BinaryReader (ms)) {
                Packets = reader.ReadByte ();
                Opcode = (HCICmdOpcode)reader.ReadUInt16 ();
                Status = (HCI_StatusCodes)reader.ReadByte ();
                ConnHandle = reader.ReadUInt16 ();
                // Turns the raw byte into a signed dBm value: 0xC4 (196) minus 0x100 gives -60.
                RSSI = (sbyte)(reader.ReadByte () - 0x100);
            }
        }

        public override string ToString()
        {
            return $"HCI_ReadRSSI\n" +
$"\tPackets = {Packets}\n" +
$"\tOpcode = {Opcode}\n" +
$"\tStatus = {Status}\n" +
$"\tConnHandle = {ConnHandle}\n" +
$"\tRSSI = {RSSI}";
        }
    }

    /// <summary>
    /// Helpers that write raw bytes at the stream's current position.
    /// </summary>
    static class MemoryStreamExtensions
    {
        internal static void Append(this MemoryStream stream, byte value)
        {
            Append(stream, new[] { value });
        }

        internal static void Append(this MemoryStream stream, byte[] values)
        {
            stream.Write(values, 0, values.Length);
        }

        /// <summary>
        /// Writes the array in reverse order, so {0x01, 0x02} goes out as 0x02, 0x01; the caller's
        /// array itself is left unchanged.
        /// </summary>
        internal static void AppendLittleEndian(this MemoryStream stream, byte[] values)
        {
            stream.Write(values.Reverse().ToArray(), 0, values.Length);
        }
    }

}
