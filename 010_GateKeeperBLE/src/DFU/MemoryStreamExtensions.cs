/*
 * Stream helpers that write bytes at the current position. AppendLittleEndian writes a reversed
 * copy, so {1,2,3} is written as 3,2,1 and the caller's array stays unchanged.
 */
using System;
using System.Linq;
namespace GateKeeper.BLE.DFU
{
	static class MemoryStreamExtensions
	{
		internal static void Append(this System.IO.MemoryStream stream, byte value)
		{
			Append(stream, new byte[] { value });
		}

		internal static void Append(this System.IO.MemoryStream stream, byte[] values)
		{
			stream.Write(values, 0, values.Length);
		}

		internal static void AppendLittleEndian(this System.IO.MemoryStream stream, byte[] values)
		{
			stream.Write(System.Linq.Enumerable.Reverse(values).ToArray(), 0, values.Length);
		}
	}
}
