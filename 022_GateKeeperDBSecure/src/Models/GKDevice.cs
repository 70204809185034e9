/*
 * A hardware device linked to a user by UserID, which checks one-time passwords against a value
 * derived from its 16-byte SecureKey and a counter.
 */
using GateKeeper.Common;
using LiteDB;
using System;
using System.Linq;

namespace GateKeeper.DBSecure.Models
{
    public class GKDevice : IGKEntity
    {
        [BsonId]
        public Guid ID { get; set; } = Guid.NewGuid();

        public DeviceType Type { get; set; }

        public string DeviceID { get; set; }

        public string SerialNumber { get; set; }

        public int FirmwareVersion { get; set; }

        public int Battery { get; set; }

        public byte[] SecureKey { get; set; }

        public byte[] PINHash { get; set; }

        public DateTime PINExpireTime { get; set; }

        public DateTime PINResetTime { get; set; }

        public Guid UserID { get; set; }

        [BsonIgnore]
        public GKUser GKUser { get; set; }

        public bool ValidateOTP(uint otp, ushort count)
        {
            // Any OTP is accepted, with no hash computed, when SecureKey is null, FirmwareVersion
            // is below 151, or the key equals 16 zero bytes.
            if (SecureKey == null || FirmwareVersion < 151 || SecureKey.SequenceEqual(new byte[16]))
                return true;

            return otp == ComputeHash(SecureKey, count);
        }



        /// <summary>
        /// Even-index key bytes are XORed with the low byte of count and odd-index bytes with its
        /// high byte, because shift and mask bind tighter than XOR. The 16 results are repeated
        /// four times to fill 64 bytes; for example, count 0x0102 turns key[0] into key[0]^0x02 and
        /// key[1] into key[1]^0x01.
        /// </summary>
        private uint ComputeHash(byte[] bytes, ushort count)
        {
            ulong hash = 0;
            byte position = 0;

            byte[] buffer = new byte[64];

            for (int index = 0; index < 4; ++index)
            {
                for (int i = 0; i < 16; i += 2)
                {
                    buffer[position] = (byte)((uint)bytes[i] ^ (uint)count & (uint)byte.MaxValue);
                    int j = (int)position + 1;
                    buffer[j] = (byte)((uint)bytes[i + 1] ^ (uint)count >> 8 & (uint)byte.MaxValue);
                    int k = j + 1;
                    position = (byte)k;
                }
            }               
            for (int index = 0; index < 64; ++index)
                hash = (ulong)buffer[index] + (hash << 6) + (hash << 16) - hash;
                       

            return (uint)(hash & (ulong)uint.MaxValue);
        }
    }
}
