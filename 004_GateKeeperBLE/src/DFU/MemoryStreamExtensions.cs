/*
 * Adds write-at-position helpers to MemoryStream. AppendLittleEndian always reverses the given
 * bytes before writing, whatever the host byte order.
 */
using System;
using System.IO;
using System.Linq;

namespace GateKeeper.BLE.DFU
{
    static class MemoryStreamExtensions
    {
        internal static void Append(this MemoryStream stream, byte value)
        {
            Append(stream, new byte[] { value });
        }

        internal static void Append(this MemoryStream stream, byte[] values)
        {
            // Writes at the stream's current position and advances it, so successive calls lay the
            // bytes out in order.
            stream.Write(values, 0, values.Length);
        }

        internal static void AppendLittleEndian(this MemoryStream stream, byte[] values)
        {
            stream.Write(values.Reverse().ToArray(), 0, values.Length);
        }
    }
}
