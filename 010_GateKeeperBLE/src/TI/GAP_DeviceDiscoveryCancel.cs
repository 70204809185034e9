/*
 * Builds a command frame with no parameters: a leading 0x01 byte, the two opcode bytes from
 * BitConverter and a zero length byte, four bytes in total.
 */
using System;
using System.IO;

namespace GateKeeper.BLE.TI
{
	public class GAP_DeviceDiscoveryCancel : IHCISerializable
	{
		#region IHCISerializable implementation
		public byte DataLength { get { return 0x00; } }

		public HCICmdOpcode OpCodeValue { get { return HCICmdOpcode.GAP_DeviceDiscoveryCancel; } }

		public byte[] ToBytes()
		{
			using (MemoryStream buf = new MemoryStream())
			{
				buf.Append((byte)0x01);
				buf.Append(BitConverter.GetBytes((ushort)OpCodeValue));
				buf.Append(DataLength);

				return buf.ToArray();
			}
		}
		#endregion
		public override string ToString()
		{
			return $"GAP_DeviceDiscoveryCancel";
		}
	}
}
