/*
 * Decodes a write response using the same layout as the error response. It reads a status,
 * connection handle and PDU length, and reads the error details only when that length is 4.
 */
using System.IO;

namespace GateKeeper.BLE.TI
{
	public class ATT_WriteRsp
	{
		public HCI_StatusCodes Status;
		public ushort ConnHandle;
		public byte PduLen;
		public HCICmdOpcode ReqOpCode;
		public ushort Handle;
		public HCI_ErrorRspCodes ErrCode;

		public ATT_WriteRsp(byte[] data)
		{
			using (MemoryStream buf = new MemoryStream(data))
			using (BinaryReader rd = new BinaryReader(buf))
			{
				Status = (HCI_StatusCodes)rd.ReadByte();
				ConnHandle = rd.ReadUInt16();
				PduLen = rd.ReadByte();
				// Other lengths leave ReqOpCode, Handle and ErrCode at zero, and ToString prints
				// none of the three.
				if (PduLen == 4)
				{
					ReqOpCode = (HCICmdOpcode) (0xFD00 | rd.ReadByte());
					Handle = rd.ReadUInt16();
					ErrCode = (HCI_ErrorRspCodes) rd.ReadByte();
				}
			}
		}
		public override string ToString()
		{
			return $"ATT_WriteRsp" +
				$"\n\tStatus = {Status}" +
				$"\n\tConnHandle = {ConnHandle}" +
				$"\n\tPduLen = {PduLen}";
		}
	}
}
