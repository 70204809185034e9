/*
 * Decodes a read-by-type response into an array of equal-sized handle/value pairs, all read in
 * order from one little-endian stream.
 */
using System.IO;

namespace GateKeeper.BLE.TI
{
	public class ATT_ReadByTypeRsp
	{
		public HCI_StatusCodes Status;
		public ushort ConnHandle;
		public byte PduLen;
		public byte Length;
		public AttributeValue[] Values;

		public ATT_ReadByTypeRsp(byte[] data)
		{
			using (MemoryStream buf = new MemoryStream(data))
			using (BinaryReader rd = new BinaryReader(buf))
			{
				Status = (HCI_StatusCodes)rd.ReadByte();
				ConnHandle = rd.ReadUInt16();
				PduLen = rd.ReadByte();

				if (PduLen > 0)
				{
					// Length is the size of each pair, with the 2 handle bytes included.
					Length = rd.ReadByte();

					// Below 2 there is no room for a handle, so Values stays null.
					if (Length >= 2) // 2 bytes for handle, the rest is data
					{
						// Integer division drops any leftover bytes; PduLen 14 with Length 7 gives
						// 2 pairs, each with 5 data bytes.
						Values = new AttributeValue[PduLen / Length];

						for (int i = 0; i < Values.Length; i++)
						{
							Values[i] = new AttributeValue
							{
								Handle = rd.ReadUInt16(),
								Data = rd.ReadBytes(Length - 2)
							};
						}
					}
				}
			}
		}
		public override string ToString()
		{
			return $"ATT_ReadByTypeRsp" +
				   $"\n\tStatus = {Status}" +
				   $"\n\tConnHandle = {ConnHandle}" +
				   $"\n\tPduLen = {PduLen}" +
				   $"\n\tLength = {Length}";
		}

		/// <summary>
		/// Holds one decoded pair, and Data excludes the 2 handle bytes.
		/// </summary>
		public class AttributeValue
		{
			public ushort Handle { get; set; }
			public byte[] Data { get; set; }
		}
	}
}
