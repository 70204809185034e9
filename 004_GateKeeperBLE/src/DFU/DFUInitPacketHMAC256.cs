/*
 * Adds a fixed 32-byte HMAC-SHA256 signature after the base init packet, both when parsing and
 * when serializing.
 */
using System;
using System.Collections.Generic;

namespace GateKeeper.BLE.DFU
{
    public class DFUInitPacketHMAC256 : DFUInitPacketBase
    {
        static readonly int EXTENDED_PACKET_LENGTH = 32;
        private byte[] _signature;

        //HMAC-SHA256 signature [...] The length of this field is fixed to 32 bytes.
        public byte[] Signature
        {
            get
            {
                return _signature;
            }
            set
            {
                _signature = value;
            }
        }

        public DFUInitPacketHMAC256(byte[] data)
            : base(data)
        {
            Console.WriteLine("Parsing extended init packet");

            // Calling base.ToBytes() avoids the override, so the result is the base length 10 +
            // 2n. That value is the offset where the signature starts. For example, with n = 1 the
            // signature is read from bytes 12 to 43.
            int basePacketLength = base.ToBytes().Length;
            Console.WriteLine("basePacketLength: {0}", basePacketLength);

            this.Signature = new byte[EXTENDED_PACKET_LENGTH];
            // Throws ArgumentException when data holds fewer than offset + 32 bytes. Any bytes
            // after the signature are ignored.
            Array.Copy(data, basePacketLength, Signature, 0, EXTENDED_PACKET_LENGTH);
        }

        public override byte[] ToBytes()
        {
            byte[] retBytes = null;
            byte[] baseBytes = base.ToBytes();
            retBytes = new byte[baseBytes.Length + EXTENDED_PACKET_LENGTH];
            baseBytes.CopyTo(retBytes, 0);
            // The signature must not be longer than 32 bytes, or CopyTo throws. The packet is
            // therefore base + 32 bytes.
            Signature.CopyTo(retBytes, baseBytes.Length);
            return retBytes;
        }
    }
}
