/*
 * Decodes an event payload reporting a failed attribute request. It reads a status byte, a
 * little-endian connection handle and a PDU length. When that length is exactly 4, it also reads
 * the request opcode, attribute handle and error code.
 */
using System.IO;

namespace GateKeeper.BLE.TI
{
	public class ATT_ErrorRsp
	{
		public HCI_StatusCodes Status;
		public ushort ConnHandle;
		public HCICmdOpcode ReqOpCode;
		public ushort Handle;
		public HCI_ErrorRspCodes ErrCode;

		public ATT_ErrorRsp(byte[] data)
		{
			using (MemoryStream buf = new MemoryStream(data))
			using (BinaryReader rd = new BinaryReader(buf))
			{
				Status = (HCI_StatusCodes) rd.ReadByte();
				ConnHandle = rd.ReadUInt16();
				byte pduLen = rd.ReadByte();
				// Any other length leaves ReqOpCode, Handle and ErrCode at their zero defaults.
				if (pduLen == 4) // 1 byte for opCode, 2 bytes for handle, 1 byte error code
				{
					// The one-byte opcode is OR-ed into the 0xFD00 range, so 0x12 becomes 0xFD12.
					ReqOpCode = (HCICmdOpcode) (0xFD00 | rd.ReadByte());
					Handle = rd.ReadUInt16();
					ErrCode = (HCI_ErrorRspCodes) rd.ReadByte();
				}
			}
		}
		public override string ToString()
		{
			return $"ATT_ErrorRsp" +
				$"\n\tStatus = {Status}" +
				$"\n\tConnHandle = {ConnHandle}" +
				$"\n\tReqOpCode = {ReqOpCode}" +
				$"\n\tHandle = {Handle}" +
				$"\n\tErrCode = {ErrCode}";
		}
	}
}
