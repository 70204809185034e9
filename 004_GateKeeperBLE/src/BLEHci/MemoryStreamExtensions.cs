/*
 * Helpers that build command packets by appending bytes to a MemoryStream.
 */
using System.IO;
using System.Linq;

namespace GateKeeper.BLE.BLEHci
{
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

        internal static void AppendLittleEndian(this MemoryStream stream, byte[] values)
        {
            // Writes the array back to front, so { 0x12, 0x34 } is written as 0x34, 0x12; the
            // input array is not changed.
            var reverse = values.Reverse().ToArray();
            stream.Write(reverse, 0, values.Length);
        }
    }
}
