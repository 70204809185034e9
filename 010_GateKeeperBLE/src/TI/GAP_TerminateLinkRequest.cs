/*
 * Builds a terminate-link command frame from a connection handle and a reason code.
 */
using System;
using System.IO;

namespace GateKeeper.BLE.TI
{
	public class GAP_TerminateLinkRequest:IHCISerializable
	{
		public ushort ConnectionHandle;
		public HCIExt_StatusCodes TerminationReason = HCIExt_StatusCodes.HCI_ERR_REMOTE_USER_TERM_CONN;

		#region IHCISerializable implementation
		/// <summary>
		/// Two handle bytes plus one reason byte give 3.
		/// </summary>
		public byte DataLength { get { return 0x03; } }

		public HCICmdOpcode OpCodeValue { get { return HCICmdOpcode.GAP_TerminateLinkRequest; } }

		public byte[] ToBytes()
		{
			using (MemoryStream buf = new MemoryStream())
			{
				buf.Append((byte)0x01);
				buf.Append(BitConverter.GetBytes((ushort)OpCodeValue));
				buf.Append(DataLength);

				// The handle is written before the reason, in BitConverter's byte order.
				buf.Append(BitConverter.GetBytes(ConnectionHandle));
				// The reason enum is narrowed to a single byte.
				buf.Append((byte)TerminationReason);

				return buf.ToArray();
			}
		}
		#endregion
		public override string ToString()
		{
			return $"GAP_TerminateLinkRequest" +
				$"\n\tConnectionHandle = {ConnectionHandle}" +
				$"\n\tTerminationReason = {TerminationReason}";
		}
	}
}
