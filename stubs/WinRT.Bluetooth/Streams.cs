// Stands in for the Windows Runtime types Windows.Storage.Streams.IBuffer and DataReader
// (Windows 10 SDK). Compile stand-in only.
using System;

namespace Windows.Storage.Streams
{
    public interface IBuffer
    {
        uint Capacity { get; }
        uint Length { get; set; }
    }

    public class DataReader : IDisposable
    {
        readonly IBuffer buffer;

        DataReader(IBuffer buffer)
        {
            this.buffer = buffer;
        }

        public static DataReader FromBuffer(IBuffer buffer)
        {
            return new DataReader(buffer);
        }

        public void ReadBytes(byte[] value)
        {
            throw new NotSupportedException("WinRT stand-in: buffers carry no data here");
        }

        public void Dispose()
        {
        }
    }
}
