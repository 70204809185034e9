/*
 * Adds a ReadUInt16 overload that can swap the two bytes before converting them.
 */
using System;
using System.IO;
using System.Linq;

namespace GateKeeper.BLE.BLEHci
{
    static class BinaryReaderExtensions
    {
        public static UInt16 ReadUInt16(this BinaryReader br, bool littleEndian)
        {
            if (littleEndian)
            {
                // BitConverter uses host byte order, so on a little-endian host bytes 0x01 0x02
                // give 0x0102.
                return BitConverter.ToUInt16((br.ReadBytes(2).Reverse()).ToArray(), 0);
            }
            else
            {
                // BinaryReader always reads little-endian, so 0x01 0x02 gives 0x0201.
                return br.ReadUInt16();
            }
        }
    }
}
