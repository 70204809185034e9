/*
 * Holds a user's hardware device record and checks a device-supplied OTP against a 32-bit hash
 * computed from SecureKey mixed with a 16-bit counter.
 */
using GateKeeper.Common;
using System;
using System.ComponentModel.DataAnnotations;
using System.Linq;

namespace GateKeeper.Core.Model
{
    public class GKDevice
    {
        [Key]
        public Guid ID { get; set; } = Guid.NewGuid();
        public DeviceType Type { get; set; }
        public string DeviceID { get; set; }
        public string SerialNumber { get; set; }
        public int FirmwareVersion { get; set; }
        public int Battery { get; set; }
        public byte[] SecureKey { get; set; }
        //hashed PIN
        public byte[] PINHash { get; set; }
        public DateTime PINExpireTime { get; set; }
        public DateTime PINResetTime { get; set; }
        public Guid UserID { get; set; }

        public virtual GKUser GKUser { get; set; }

        public bool ValidateOTP(uint otp, ushort count)
        {
            if (SecureKey == null || FirmwareVersion < 151 || SecureKey.SequenceEqual(new byte[16]))
            {
                return true;
            }

            var expectedOtp = ComputeHash(SecureKey, count);
            var found = otp == expectedOtp;

            return found;
        }

        private UInt32 ComputeHash(byte[] bytes, ushort count)
        {
            UInt64 hash = 0;
            byte counter = 0;
            // Builds 64 bytes from the first 16 key bytes, repeated four times, with even-indexed
            // bytes XORed with the counter's low byte and odd-indexed bytes XORed with its high
            // byte. For count 0x0102, key byte 0 is XORed with 0x02 and key byte 1 with 0x01.
            // SecureKey must hold at least 16 bytes.
            byte[] challenge = new byte[16 * 4];

            for (int i = 0; i < 16 * 4; i += 16)
            {
                for (int j = 0; j < 16; j += 2)
                {
                    challenge[counter] = (byte)(bytes[j] ^ count & 0xff);
                    counter++;
                    challenge[counter] = (byte)(bytes[j + 1] ^ count >> 8 & 0xff);
                    counter++;
                }
            }

            // Each step computes hash*64 + hash*65536 - hash + t, which is hash*65599 + t,
            // wrapping modulo 2^64. Starting from 0, a first byte of 5 gives 5, and a next byte of
            // 0 gives 327995.
            for (int j = 0; j < 16 * 4; j++)
            {
                var t = challenge[j];
                var tmp4 = hash << 6;
                var tmp5 = hash << 16;
                var tmp6 = tmp4 + tmp5;
                hash = (ulong)t + tmp6 - hash;
            }

            // Only the low 32 bits are compared with the OTP.
            return (UInt32)(hash & 0xffffffff);
        }
    }
}
