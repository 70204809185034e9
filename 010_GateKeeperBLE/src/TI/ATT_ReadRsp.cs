/*
 * Decodes a read response into a status, a connection handle and a value whose byte count is given
 * by the PDU length.
 */
using System;
using System.IO;

namespace GateKeeper.BLE.TI
{
	public class ATT_ReadRsp
	{
		public HCI_StatusCodes Status;
		public ushort ConnHandle;
		public byte PduLen;
		public byte[] Value;

		public ATT_ReadRsp(byte[] data)
		{
			using (MemoryStream buf = new MemoryStream(data))
			using (BinaryReader rd = new BinaryReader(buf))
			{
				Status = (HCI_StatusCodes) rd.ReadByte();
				ConnHandle = rd.ReadUInt16();
				PduLen = rd.ReadByte();
				// PduLen 0 gives an empty array, and a short buffer yields fewer than PduLen bytes
				// rather than an exception.
				Value = rd.ReadBytes(PduLen);
			}
		}
		public override string ToString()
		{
			return $"ATT_ReadRsp" +
				$"\n\tStatus = {Status}" +
				$"\n\tConnHandle = {ConnHandle}" +
				$"\n\tPduLen = {PduLen}" +
				$"\n\tValue = {BitConverter.ToString(Value ?? new byte[0])}";
		}
	}
}
