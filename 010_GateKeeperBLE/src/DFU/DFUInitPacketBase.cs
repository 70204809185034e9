/*
 * Parses and rebuilds the base DFU init packet: device type, device revision, application version,
 * then a counted list of 16-bit softdevice identifiers. The constructor reads a byte array field
 * by field with BinaryReader and logs each value to the console. ToBytes writes the same fields
 * back in the same order, so its length equals the number of bytes the constructor consumed. The
 * HMAC subclass relies on that length to find where its own data starts.
 */
using System;
using System.Linq;
using System.Text;

namespace GateKeeper.BLE.DFU
{
    public class DFUInitPacketBase
    {
        private UInt16 _deviceType;
        private UInt16 _deviceRevision;
        private UInt32 _applicationVersion;
        private SoftdeviceIdentifier[] _supportedSoftdevices;

        /// <summary>
        /// Identifiers are stored as 16-bit values, and a value missing from this list is still
        /// kept through the cast. Only its logged name, from Enum.GetName, comes out empty.
        /// </summary>
        public enum SoftdeviceIdentifier
        {
            S110_v5_0_0 = 0x2C,
            S110_v5_2_1 = 0x43,
            S110_v7_0_0 = 0x4F,
            S110_v7_1_0 = 0x5A,
            S110_v8_0_0 = 0x64,
            S120_v2_0_0 = 0x60,
            S130_v1_0_0 = 0x67,
            S310_v2_0_0 = 0x5D,
            S132_v1_0_0_3_alpha = 0x6D,
            S132_v2_0_0_7_alpha = 0x79,
            Development_any = 0xFFFE,
        }

        public UInt16 DeviceType
        {
            set { _deviceType = value; }
            get { return _deviceType; }
        }

        public UInt16 DeviceRevision
        {
            set { _deviceRevision = value; }
            get { return _deviceRevision; }
        }

        public UInt32 ApplicationVersion
        {
            set { _applicationVersion = value; }
            get { return _applicationVersion; }
        }

        public SoftdeviceIdentifier[] SupportedSoftdevices
        {
            set { _supportedSoftdevices = value; }
            get { return _supportedSoftdevices; }
        }

        /// <summary>
        /// The layout is 2+2+4+2 bytes plus 2 per softdevice, read little-endian by BinaryReader.
        /// With two softdevices it takes 14 bytes. Shorter input throws EndOfStreamException, and
        /// trailing bytes are left unread.
        /// </summary>
        public DFUInitPacketBase(byte[] data)
        {
            Console.WriteLine("Parsing base init packet");
            using (var stream = new System.IO.MemoryStream(data))
            using (var reader = new System.IO.BinaryReader(stream))
            {
                DeviceType = reader.ReadUInt16();
                Console.WriteLine("DeviceType: {0}", DeviceType);

                DeviceRevision = reader.ReadUInt16();
                Console.WriteLine("DeviceRevision: {0}", DeviceRevision);

                ApplicationVersion = reader.ReadUInt32();
                Console.WriteLine("ApplicationVersion: {0}", ApplicationVersion);

                UInt16 softdeviceListLength = reader.ReadUInt16();
                Console.WriteLine("softdeviceListLength: {0}", softdeviceListLength);

                // The array is sized from the count read just before, so a count of zero gives an
                // empty list and the loop reads nothing more.
                SupportedSoftdevices = new SoftdeviceIdentifier[softdeviceListLength];
                for (int i = 0; i < softdeviceListLength; i++)
                {
                    var id = reader.ReadUInt16();
                    SupportedSoftdevices[i] = (SoftdeviceIdentifier)id;
                    var name = Enum.GetName(typeof(SoftdeviceIdentifier), id);
                    Console.WriteLine("SupportedSoftdevices: {0}", name);
                }
            }
        }

        /// <summary>
        /// Serialises the same fields in constructor order using BitConverter, which writes in host
        /// byte order. SupportedSoftdevices must be non-null, because its Length supplies the count
        /// field.
        /// </summary>
        public virtual byte[] ToBytes()
        {
            byte[] packet = null;
            using (var stream = new System.IO.MemoryStream())
            {
                stream.Append(BitConverter.GetBytes(DeviceType));
                stream.Append(BitConverter.GetBytes(DeviceRevision));
                stream.Append(BitConverter.GetBytes(ApplicationVersion));
                stream.Append(BitConverter.GetBytes((UInt16)SupportedSoftdevices.Length));
                foreach (SoftdeviceIdentifier id in SupportedSoftdevices)
                {
                    stream.Append(BitConverter.GetBytes((UInt16)id));
                }
                packet = stream.ToArray();
            }
            return packet;
        }
    }
}
