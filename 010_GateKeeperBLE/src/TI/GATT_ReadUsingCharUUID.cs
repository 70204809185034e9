/*
 * Builds a frame that reads values of a UUID type across a handle range on one connection. It is
 * laid out like the characteristic discovery frame but uses its own opcode.
 */
using System;
using System.IO;

namespace GateKeeper.BLE.TI
{
	public class GATT_ReadUsingCharUUID : IHCISerializable
	{
		public ushort ConnHandle;
		/// <summary>
		/// By default the search covers every handle from 0x0001 to 0xFFFF.
		/// </summary>
		public ushort StartHandle = 0x0001;
		public ushort EndHandle = 0xFFFF;
		public byte[] Type = new byte[2];

		#region IHCISerializable implementation
		public byte DataLength { get { return 0x06; } }

		public HCICmdOpcode OpCodeValue { get { return HCICmdOpcode.GATT_ReadUsingCharUUID; } }

		public byte[] ToBytes()
		{
			// A Type of any length other than 2 or 16 throws before the stream is created.
			if (Type.Length != 2 && Type.Length != 16)
				throw new InvalidOperationException("Type length must be 2 or 16");

			using (MemoryStream buf = new MemoryStream())
			{
				buf.Append((byte)0x01);
				buf.Append(BitConverter.GetBytes((ushort)OpCodeValue));
				// The length is 6 bytes of handles plus the UUID, giving 8 or 22.
				buf.Append((byte)(DataLength + Type.Length));

				buf.Append(BitConverter.GetBytes(ConnHandle));
				buf.Append(BitConverter.GetBytes(StartHandle));
				buf.Append(BitConverter.GetBytes(EndHandle));

				buf.AppendLittleEndian(Type);

				return buf.ToArray();
			}
		}
		#endregion
		public override string ToString()
		{
			return $"GATT_ReadUsingCharUUID" +
				$"\n\tConnHandle = {ConnHandle}" +
				$"\n\tStartHandle = {StartHandle}" +
				$"\n\tEndHandle = {EndHandle}" +
				$"\n\tType = {BitConverter.ToString(Type ?? new byte[0])}";
		}
	}
}
