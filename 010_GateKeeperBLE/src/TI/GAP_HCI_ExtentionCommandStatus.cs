/*
 * Decodes a command status event. It reads one status byte, a little-endian two-byte opcode cast
 * directly to HCICmdOpcode, and a data length byte; any bytes after that are left unread.
 */
using System.IO;

namespace GateKeeper.BLE.TI
{
	public class GAP_HCI_ExtentionCommandStatus
	{
		public HCI_StatusCodes Status;
		public HCICmdOpcode OpCode;
		public byte DataLength;

		public GAP_HCI_ExtentionCommandStatus(byte[] data)
		{
			using (MemoryStream buf = new MemoryStream(data))
			using (BinaryReader rd = new BinaryReader(buf))
			{
				Status = (HCI_StatusCodes) rd.ReadByte();
				OpCode = (HCICmdOpcode) rd.ReadUInt16();
				DataLength = rd.ReadByte();
			}
		}
		public override string ToString()
		{
			return $"GAP_HCI_ExtentionCommandStatus" +
				$"\n\tStatus = {Status}" +
				$"\n\tOpCode = {OpCode}" +
				$"\n\tDataLength = {DataLength}";
		}
	}
}
