using System;
using System.IO;

namespace GateKeeper.BLE.TI
{
	/// <summary>
	/// Builds a write-without-response frame laid out like GATT_WriteCharValue but with its own
	/// opcode: connection handle, attribute handle, then the value.
	/// </summary>
	public class GATT_WriteNoRsp : IHCISerializable
	{
		public ushort ConnHandle;
		public ushort Handle;
		/// <summary>
		/// The value starts as one zero byte, so it must be replaced to write real data.
		/// </summary>
		public byte[] Value = new byte[1];

		#region IHCISerializable implementation
		public byte DataLength { get { return 0x04; } }

		public HCICmdOpcode OpCodeValue { get { return HCICmdOpcode.GATT_WriteNoRsp; } }

		public byte[] ToBytes()
		{
			// A zero-length value throws, so the frame always carries at least one value byte.
			if (Value.Length == 0)
				throw new InvalidOperationException("Value length must be > 0");

			using (MemoryStream buf = new MemoryStream())
			{
				buf.Append((byte)0x01);
				buf.Append(BitConverter.GetBytes((ushort)OpCodeValue));
				// The length byte is 4 plus the value length, so a 2-byte value gives 6.
				buf.Append((byte)(DataLength + Value.Length));

				buf.Append(BitConverter.GetBytes(ConnHandle));
				buf.Append(BitConverter.GetBytes(Handle));
				buf.Append(Value);

				return buf.ToArray();
			}
		}
		#endregion
		public override string ToString()
		{
			return $"GATT_WriteNoRsp" +
				$"\n\tConnHandle = {ConnHandle}" +
				$"\n\tHandle = {Handle}" +
				$"\n\tValue = {BitConverter.ToString(Value ?? new byte[0])}";
		}
	}
}
