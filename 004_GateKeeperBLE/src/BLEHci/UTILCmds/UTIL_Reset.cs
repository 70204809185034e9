/*
 * Describes a reset command and turns it into the five bytes sent to the device: a leading 1, the
 * two opcode bytes, the parameter length and the reset type.
 */
using System;
using System.ComponentModel;
using System.IO;

namespace GateKeeper.BLE.BLEHci.UTILCmds
{
    class UTIL_Reset
    {
        public string cmdName = "UTIL_Reset";

        /// <summary>
        /// Must equal the number of parameter bytes ToBytes writes after it, here the single
        /// reset-type byte.
        /// </summary>
        public byte dataLength = 1;

        public HCICmdOpcode opCodeValue = HCICmdOpcode.UTIL_Reset;
        [Description("UTIL_Reset - Reset device")]
        public HCICmdOpcode opCode { get { return opCodeValue; } }

        private UTIL_ResetType _resetType = UTIL_ResetType.Soft_Reset;
        [Description("Reset type (1 Byte)")]
        [DefaultValue(UTIL_ResetType.Soft_Reset)]
        public UTIL_ResetType resetType {
            get { return _resetType; }
            set { _resetType = value; } }

        public byte[] ToBytes()
        {
            byte[] cmd = null;
            using (var stream = new MemoryStream())
            {
                stream.Append((byte)1);
                // BitConverter uses host byte order, which puts the low opcode byte first on
                // little-endian hosts.
                stream.Append(BitConverter.GetBytes((ushort)opCode));
                stream.Append(dataLength);
                stream.Append((byte)resetType);
                cmd = stream.ToArray();
            }
            return cmd;
        }
    }
}
