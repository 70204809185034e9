/*
 * Builds a frame that searches a handle range on one connection for characteristics of a given
 * UUID type. The 2- or 16-byte UUID follows the connection handle and the range.
 */
using System;
using System.IO;

namespace GateKeeper.BLE.TI
{
	public class GATT_DiscCharsByUUID : IHCISerializable
	{
		public ushort ConnHandle;
		/// <summary>
		/// The defaults span the whole range from 0x0001 to 0xFFFF.
		/// </summary>
		public ushort StartHandle = 0x0001;
		public ushort EndHandle = 0xFFFF;
		public byte[] Type = new byte[2];

		#region IHCISerializable implementation
		public byte DataLength { get { return 0x06; } }

		public HCICmdOpcode OpCodeValue { get { return HCICmdOpcode.GATT_DiscCharsByUUID; } }

		public byte[] ToBytes()
		{
			// Only 2-byte and 16-byte UUIDs are accepted, and anything else throws before any
			// bytes are written.
			if (Type.Length != 2 && Type.Length != 16)
				throw new InvalidOperationException("Type length must be 2 or 16");

			using (MemoryStream buf = new MemoryStream())
			{
				buf.Append((byte)0x01);
				buf.Append(BitConverter.GetBytes((ushort)OpCodeValue));
				// The length is 6 fixed bytes plus the UUID: 8 for a 2-byte type and 22 for a
				// 16-byte one.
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
			return $"GATT_DiscCharsByUUID" +
				$"\n\tConnHandle = {ConnHandle}" +
				$"\n\tStartHandle = {StartHandle}" +
				$"\n\tEndHandle = {EndHandle}" +
				$"\n\tType = {BitConverter.ToString(Type ?? new byte[0])}";
		}
	}
}
