/*
 * Decodes one device-information event from a scan: after the six-byte extended-event header it
 * reads event type, address type, a reversed six-byte address, RSSI and a length-prefixed
 * advertising data block. It then walks that block as a series of length-type-value fields and
 * copies the recognised ones (flags, name, appearance, manufacturer data, transmit power) into
 * properties, stepping over the rest. The nested CCAD_MfgData and CCAD_VersionInfo check and
 * decode manufacturer-specific bytes on their own; this constructor does not call them.
 */
using System;
using System.IO;
using System.Linq;
using GateKeeper.BLE.BLEHci;
using GateKeeper.BLE.BLEHci.GAPEvents;

namespace GateKeeper.BLE.BLEHci.GAPEvents
{
    class GAP_DeviceInformation : HCI_LE_ExtEvent
    {
        public GAP_EventType EventType { get; set; }
        public GAP_AddrType AddrType { get; set; }
        public byte[] DevAddr { get; set; }
        public sbyte Rssi { get; set; }
        public byte[] Data { get; set; }
        public GAP_Appearance Appearance { get; set; }
        public GAP_Flags Flags { get; set; }
        public sbyte TxPower { get; set; }
        public string Name { get; set; }
        public byte[] ManuSpecificData { get; set; }

        public GAP_DeviceInformation(byte[] data) : base(data)
        {
            using (MemoryStream ms = new MemoryStream(data.Skip(Length).ToArray()))
            {
                using (BinaryReader br = new BinaryReader(ms))
                {
                    EventType = (GAP_EventType)br.ReadByte();
                    AddrType = (GAP_AddrType)br.ReadByte();
                    DevAddr = br.ReadBytes(6).Reverse().ToArray();
                    // Subtracting 256 and narrowing reinterprets the byte as signed: 0xC4 (196)
                    // becomes -60, while a byte below 0x80 wraps back to its own value in the
                    // default unchecked context.
                    Rssi = (sbyte)(br.ReadByte() - 256);
                    byte dataLen = br.ReadByte();
                    // Data keeps the raw advertising bytes; properties for fields that are absent
                    // keep their defaults (null or 0).
                    Data = br.ReadBytes(dataLen);


                    using (MemoryStream dataStream = new MemoryStream(Data))
                    {
                        using (BinaryReader dataReader = new BinaryReader(dataStream))
                        {

                            // Each field is a length byte, a type byte, then length-1 value bytes,
                            // since the length counts the type byte. Example: a field of length 5
                            // with a name type gives a 4-character Name.
                            while (dataStream.Position < dataStream.Length)
                            {
                                byte dataFieldLen = dataReader.ReadByte();
                                // A zero length byte is treated as padding: only that byte is
                                // consumed and the loop goes on.
                                if (dataFieldLen == 0)
                                {
                                    continue;
                                }
                                // If the length byte was the last byte of Data, this read throws
                                // EndOfStreamException out of the constructor.
                                GAP_AdTypes adType = (GAP_AdTypes)dataReader.ReadByte(); 
                                switch (adType)
                                {

                                    case GAP_AdTypes.GAP_ADTYPE_FLAGS:
                                        // These handlers rethrow unchanged, so any read failure in
                                        // a case ends the constructor.
                                        try
                                        {
                                            // Exactly one byte is read, which matches a field
                                            // length of 2.
                                            Flags = (GAP_Flags)dataReader.ReadByte();
                                        }
                                        catch (Exception)
                                        {
                                            throw;
                                        }
                                        break;

                                    case GAP_AdTypes.GAP_ADTYPE_LOCAL_NAME_SHORT:
                                        try
                                        {
                                            // Both name forms set the same property, so whichever
                                            // field comes later in the data wins.
                                            Name = System.Text.Encoding.ASCII.GetString(dataReader.ReadBytes(dataFieldLen - 1));
                                        }
                                        catch (Exception)
                                        {
                                            throw;
                                        }
                                        break;

                                    case GAP_AdTypes.GAP_ADTYPE_LOCAL_NAME_COMPLETE:
                                        try
                                        {
                                            Name = System.Text.Encoding.ASCII.GetString(dataReader.ReadBytes(dataFieldLen - 1));
                                        }
                                        catch (Exception)
                                        {
                                            throw;
                                        }
                                        break;

                                    case GAP_AdTypes.GAP_ADTYPE_APPEARANCE:
                                        try
                                        {
                                            // Appearance is read as a little-endian 16-bit value.
                                            Appearance = (GAP_Appearance)dataReader.ReadUInt16();
                                        }
                                        catch (Exception)
                                        {
                                            throw;
                                        }
                                        break;

                                    case GAP_AdTypes.GAP_ADTYPE_MANUFACTURER_SPECIFIC:
                                        try
                                        {
                                            // The count leaves out the type byte; zero lengths
                                            // were skipped above, so dataFieldLen is at least 1
                                            // here.
                                            ManuSpecificData = dataReader.ReadBytes(dataFieldLen > 0 ? dataFieldLen - 1 : 0);
                                        }
                                        catch (Exception)
                                        {
                                            throw;
                                        }
                                        break;

                                    case GAP_AdTypes.GAP_ADTYPE_POWER_LEVEL:
                                        try
                                        {
                                            // One signed byte is read, which matches a field
                                            // length of 2.
                                            TxPower = dataReader.ReadSByte();
                                        }
                                        catch (Exception)
                                        {
                                            throw;
                                        }
                                        break;

                                    default:
                                        // Skips the value bytes by moving the position; if this
                                        // passes the end, the loop condition simply fails.
                                        dataStream.Position = dataStream.Position + (dataFieldLen-1);
                                        break;
                                }
                            }
                        }
                    }

                }
            }
        }

        /// <summary>
        /// Validates manufacturer-specific bytes: at least 7 bytes, with the first two, once
        /// reversed, equal to 0xCC 0xAD, so they arrive as 0xAD 0xCC.
        /// </summary>
        public class CCAD_MfgData
        {
            public CCAD_MfgData(byte[] data)
            {
                // Too short a block throws ArgumentOutOfRangeException before the identifier is
                // checked.
                if (data.Length < 7)
                {
                    throw new ArgumentOutOfRangeException();
                }              

                //manufacturer ID must be 0xCCAD
                using (MemoryStream ms = new MemoryStream(data as byte[]))
                {
                    using (BinaryReader br = new BinaryReader(ms))
                    {
                        byte[] companyId = br.ReadBytes(2).Reverse().ToArray();
                        if(!companyId.SequenceEqual(new byte[]{0xCC,0xAD}))
                        {
                            throw new ArgumentException();
                        }
                    }
                }
                
            }

            /// <summary>
            /// This constructor performs no checks at all.
            /// </summary>
            public CCAD_MfgData()
            {
            }
        }

        /// <summary>
        /// Reads a firmware version from manufacturer bytes the base constructor has already
        /// validated.
        /// </summary>
        public class CCAD_VersionInfo : CCAD_MfgData
        {
            public int FwVersion { get; private set; }

            public CCAD_VersionInfo(byte[] data)
                : base(data)
            {
                using (MemoryStream ms = new MemoryStream(data as byte[]))
                {
                    using (BinaryReader br = new BinaryReader(ms))
                    {
                        // Skips the two identifier bytes that the base constructor checked.
                        br.ReadBytes(2);
                        byte dataType = br.ReadByte();
                        if (dataType != (byte)CCAD_MfgDataType.Version_Info)
                        {
                            // For any other data type FwVersion stays 0.
                            return;
                        }
                        // The version is the single byte after the type byte, so it ranges from 0
                        // to 255.
                        FwVersion = br.ReadByte();
                    }
                }
            }
        }
    }

}
