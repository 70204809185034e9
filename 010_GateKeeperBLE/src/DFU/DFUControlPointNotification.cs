/*
 * Parses one control-point notification: byte 0 is its opcode, byte 1 the opcode it answers, and
 * byte 2 the result. It needs at least three bytes and ignores any more.
 */
namespace GateKeeper.BLE.DFU
{
	public class DFUControlPointNotification
	{
		public DFUControlPointNotification(byte[] data)
		{
			Opcode = (DFUControlPointOpcode)data[0];
			ReqOpcode = (DFUControlPointOpcode)data[1];
			ResponseValue = (DFUControlPointResponseValue)data[2];
		}


		#region Properties

		public DFUControlPointOpcode Opcode { get; set; }

		public DFUControlPointOpcode ReqOpcode { get; set; }

		public DFUControlPointResponseValue ResponseValue { get; set; }

		#endregion
	}
}
