using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace GateKeeper.Common.NamedPipes
{
    /// <summary>
    /// The one framing both ends of the service's pipes speak: a 4-byte little-endian length, then
    /// that many bytes of UTF-8 JSON. Pipes are in byte mode, so the length marks where a message ends.
    /// </summary>
    public static class NamedPipeHelpers
    {
        public static async Task WriteMessageAsync(this PipeStream stream, object message, CancellationToken ct = default)
        {
            var body = Encoding.UTF8.GetBytes(JsonHelper.Serialize(message));
            // Prefix and body go out in one write, so writers sharing a pipe never interleave them.
            var frame = new byte[4 + body.Length];
            BitConverter.GetBytes(body.Length).CopyTo(frame, 0);
            body.CopyTo(frame, 4);

            await stream.WriteAsync(frame, 0, frame.Length, ct).ConfigureAwait(false);
            await stream.FlushAsync(ct).ConfigureAwait(false);
        }

        /// <summary>
        /// Returns null when the JSON is "null"; a pipe closed before a whole message throws
        /// EndOfStreamException (an IOException).
        /// </summary>
        public static async Task<T> ReadMessageAsync<T>(this PipeStream stream, CancellationToken ct = default)
        {
            var prefix = await ReadExactlyAsync(stream, 4, ct).ConfigureAwait(false);
            var body = await ReadExactlyAsync(stream, BitConverter.ToInt32(prefix, 0), ct).ConfigureAwait(false);
            return JsonHelper.Deserialize<T>(Encoding.UTF8.GetString(body));
        }

        private static async Task<byte[]> ReadExactlyAsync(PipeStream stream, int count, CancellationToken ct)
        {
            var buffer = new byte[count];
            int read = 0;
            while (read < count)
            {
                int n = await stream.ReadAsync(buffer, read, count - read, ct).ConfigureAwait(false);
                if (n == 0)
                    throw new EndOfStreamException("Pipe closed before a whole message arrived.");
                read += n;
            }
            return buffer;
        }
    }
}
