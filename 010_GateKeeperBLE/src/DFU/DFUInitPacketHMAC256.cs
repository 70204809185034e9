/*
 * Extends the base init packet with a 32-byte signature that follows the base fields. This file
 * also defines DFUPackage, which holds the images and the init packet for one update. DFUPackage
 * builds the 12-byte size record that FirmwareUpdater writes before sending the init packet.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace GateKeeper.BLE.DFU
{
    public class DFUInitPacketHMAC256 : DFUInitPacketBase
    {
        private static readonly int EXTENDED_PACKET_LENGTH = 32;
        private byte[] _signature;

        public byte[] Signature
        {
            get { return _signature; }
            set { _signature = value; }
        }

        public DFUInitPacketHMAC256(byte[] data) : base(data)
        {
            Console.WriteLine("Parsing extended init packet");
            // The base length is found by serialising the fields just parsed. With one softdevice
            // that gives 12, so the signature is data[12..43]. The data must hold at least base
            // length plus 32 bytes, or Array.Copy throws; any further bytes are ignored.
            int basePacketLength = base.ToBytes().Length;
            Console.WriteLine("basePacketLength: {0}", basePacketLength);
            _signature = new byte[EXTENDED_PACKET_LENGTH];
            Array.Copy(data, basePacketLength, _signature, 0, EXTENDED_PACKET_LENGTH);
        }

        public override byte[] ToBytes()
        {
            byte[] packet = null;
            byte[] basePacket = base.ToBytes();
            // The output buffer is sized for exactly 32 signature bytes after the base. A longer
            // Signature makes CopyTo throw, and a shorter one leaves trailing zeros.
            packet = new byte[basePacket.Length + EXTENDED_PACKET_LENGTH];
            basePacket.CopyTo(packet, 0);
            this.Signature.CopyTo(packet, basePacket.Length);
            return packet;
        }
    }

    public class DFUPackage
    {
        public byte[] Application { get; set; }
        public byte[] Softdevice { get; set; }
        public byte[] Bootloader { get; set; }
        public DFUInitPacketHMAC256 InitPacket { get; set; }

        public DFUPackage()
        { }

        /// <summary>
        /// Returns three UInt32 sizes in the order softdevice, bootloader, application, with a
        /// missing image counted as 0. The fixed 12-byte buffer is filled in place. For example, an
        /// application of 1000 bytes alone gives eight zero bytes, then E8 03 00 00 on a
        /// little-endian host.
        /// </summary>
        public byte[] PackageLength()
        {
            var data = new byte[12];
			var sdSize = (Softdevice != null ? (int?)Softdevice.Length : null);
			var blSize = (Bootloader != null ? (int?)Bootloader.Length : null);
			var appSize = (Application != null ? (int?)Application.Length : null);

            using (var stream = new System.IO.MemoryStream(data))
            {
                if (sdSize != null)
                    stream.Append(BitConverter.GetBytes((UInt32)sdSize));
                else
                    stream.Append(BitConverter.GetBytes((UInt32)0));
                if (blSize != null)
                    stream.Append(BitConverter.GetBytes((UInt32)blSize));
                else
                    stream.Append(BitConverter.GetBytes((UInt32)0));
                if (appSize != null)
                    stream.Append(BitConverter.GetBytes((UInt32)appSize));
                else
                    stream.Append(BitConverter.GetBytes((UInt32)0));
            }

            return data;
        }
    }
}
