/*
 * Decodes a notification payload into a status, connection handle and PDU length, then the
 * attribute handle and the value bytes that follow it.
 */
using System;
using System.IO;

namespace GateKeeper.BLE.TI
{
	public class ATT_HandleValueNotification
	{
		public HCI_StatusCodes Status;
		public ushort ConnHandle;
		public byte PduLen;
		public ushort Handle;
		public byte[] Data;

		public ATT_HandleValueNotification(byte[] data)
		{
			using (MemoryStream buf = new MemoryStream(data))
			using (BinaryReader rd = new BinaryReader(buf))
			{
				Status = (HCI_StatusCodes)rd.ReadByte();
				ConnHandle = rd.ReadUInt16();
				PduLen = rd.ReadByte();
				// A PDU shorter than 2 bytes leaves Handle at 0 and Data null, and ToString prints
				// a null Data as empty.
				if (PduLen >= 2)
				{
					Handle = rd.ReadUInt16();
					// PduLen 5 yields the handle plus 3 value bytes; ReadBytes returns fewer bytes
					// instead of throwing if the buffer ends early.
					Data = rd.ReadBytes(PduLen - 2); // -2 for handle
				}
			}
		}
		public override string ToString()
		{
			return $"ATT_HandleValueNotification" +
				   $"\n\tStatus = {Status}" +
				   $"\n\tConnHandle = {ConnHandle}" +
				   $"\n\tPduLen = {PduLen}" +
				   $"\n\tHandle = {Handle}" +
				   $"\n\tData = {BitConverter.ToString(Data ?? new byte[0])}";
		}
	}
}
