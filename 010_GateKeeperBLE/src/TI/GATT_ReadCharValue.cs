/*
 * Builds a frame that reads one attribute value, given a connection handle and an attribute
 * handle, each written as two bytes in BitConverter order.
 */
using System;
using System.IO;

namespace GateKeeper.BLE.TI
{
	public class GATT_ReadCharValue : IHCISerializable
	{
		public ushort ConnHandle;
		/// <summary>
		/// Handle defaults to 0x0001 and must be set to read any other attribute.
		/// </summary>
		public ushort Handle = 0x0001;

		#region IHCISerializable implementation
		/// <summary>
		/// Two handles of two bytes each give 4.
		/// </summary>
		public byte DataLength { get { return 0x04; } }

		public HCICmdOpcode OpCodeValue { get { return HCICmdOpcode.GATT_ReadCharValue; } }

		public byte[] ToBytes()
		{
			using (MemoryStream buf = new MemoryStream())
			{
				buf.Append((byte)0x01);
				buf.Append(BitConverter.GetBytes((ushort)OpCodeValue));
				buf.Append(DataLength);

				buf.Append(BitConverter.GetBytes(ConnHandle));
				buf.Append(BitConverter.GetBytes(Handle));

				return buf.ToArray();
			}
		}
		#endregion
		public override string ToString()
		{
			return $"GATT_ReadCharValue" +
				$"\n\tConnHandle = {ConnHandle}" +
				$"\n\tHandle = {Handle}";
		}
	}
}
