/*
 * Reads and writes the base part of an init packet. The constructor reads the fields in order with
 * BinaryReader, which always reads little-endian, and logs each one. ToBytes writes the same
 * fields back in the same order through BitConverter and the MemoryStream Append extension. The
 * layout is 2 bytes of device type, 2 of revision, 4 of application version, a 2-byte count n, and
 * then n 2-byte softdevice identifiers, for 10 + 2n bytes in all. The HMAC subclass depends on
 * ToBytes giving back exactly the parsed length, because it uses that length to find its
 * signature.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace GateKeeper.BLE.DFU
{
    public class DFUInitPacketBase
    {
        // The reason some of the values use variable size is for future expansion of identifiers, or more flexible header format
        public enum SoftdeviceIdentifier
        {
            S110_v5_0_0 = 0x002C,          // version 5.0.0
            S110_v5_2_1 = 0x0043,          // version 5.2.1
            S110_v7_0_0 = 0x004F,          // version 7.0.0
            S110_v7_1_0 = 0x005A,          // version 7.1.0
            S110_v8_0_0 = 0x0064,          // version 8.0.0
            S120_v2_0_0 = 0x0060,          // version 2.0.0
            S130_v1_0_0 = 0x0067,          // version 1.0.0
            S310_v2_0_0 = 0x005D,          // version 2.0.0
            S132_v1_0_0_3_alpha = 0x006D,  // version 1.0.0.3.alpha
            S132_v2_0_0_7_alpha = 0x0079,  // version 2.0.0.7.alpha
            Development_any = 0xFFFE, // Development use only
        }

        private ushort _deviceType;
        private ushort _deviceRevision;
        private uint _applicationVersion;
        private SoftdeviceIdentifier[] _supportedSoftdevices;


        public ushort DeviceType
        {
            get {
                return _deviceType;
            }
            set {
                _deviceType = value;
            }
        }

        public ushort DeviceRevision
        {
            get
            {
                return _deviceRevision;
            }
            set
            {
                _deviceRevision = value;
            }
        }

        public uint ApplicationVersion
        {
            get
            {
                return _applicationVersion;
            }
            set
            {
                _applicationVersion = value;
            }
        }

        public SoftdeviceIdentifier[] SupportedSoftdevices
        {
            get
            {
                return _supportedSoftdevices;
            }
            set
            {
                _supportedSoftdevices = value;
            }
        }

        /// <summary>
        /// Input that ends before a field is complete throws EndOfStreamException. Bytes after the
        /// identifier list are not read here.
        /// </summary>
        public DFUInitPacketBase(byte[] data)
        {
            Console.WriteLine("Parsing base init packet");
            using (MemoryStream ms = new MemoryStream(data))
            {
                using (BinaryReader br = new BinaryReader(ms))
                {
                    this.DeviceType = br.ReadUInt16();
                    Console.WriteLine("DeviceType: {0}", DeviceType);

                    this.DeviceRevision = br.ReadUInt16();
                    Console.WriteLine("DeviceRevision: {0}", DeviceRevision);

                    this.ApplicationVersion = br.ReadUInt32();
                    Console.WriteLine("ApplicationVersion: {0}", ApplicationVersion);

                    ushort softdeviceListLength = br.ReadUInt16();
                    Console.WriteLine("softdeviceListLength: {0}", softdeviceListLength);

                    // A count of zero gives an empty array, and ToBytes then writes only the
                    // 10-byte header.
                    this.SupportedSoftdevices = new SoftdeviceIdentifier[softdeviceListLength];
                    for (int i = 0; i < softdeviceListLength; i++)
                    {
                        ushort r = br.ReadUInt16();
                        this.SupportedSoftdevices[i] = (SoftdeviceIdentifier)r;
                        
                        // Enum.GetName returns null for an identifier with no named member, so the
                        // log line shows an empty name, but the raw value is still stored.
                        var name = Enum.GetName(typeof(SoftdeviceIdentifier), r);
                        Console.WriteLine("SupportedSoftdevices: {0}", name);
                    }
                }
            }
        }

        /// <summary>
        /// BitConverter uses the host byte order. On a little-endian host this matches the reader,
        /// so a parsed packet round-trips byte for byte. For example, one softdevice gives 12
        /// bytes.
        /// </summary>
        public virtual byte[] ToBytes()
        {
            byte[] retBytes = null;
            using (MemoryStream ms = new MemoryStream())
            {
                ms.Append(BitConverter.GetBytes(DeviceType));
                ms.Append(BitConverter.GetBytes(DeviceRevision));
                ms.Append(BitConverter.GetBytes(ApplicationVersion));
                // The count is written from the array length, so it always agrees with the
                // identifiers that follow it.
                ms.Append(BitConverter.GetBytes((ushort)SupportedSoftdevices.Length));
                foreach (var item in SupportedSoftdevices)
                {
                    ms.Append(BitConverter.GetBytes((ushort)item));
                }
                retBytes = ms.ToArray();
            }
            return retBytes;
        }
    }
}
