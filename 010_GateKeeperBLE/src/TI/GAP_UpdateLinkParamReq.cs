/*
 * Builds a link parameter update frame from five 16-bit values, each written with BitConverter in
 * this order: connection handle, minimum interval, maximum interval, latency and timeout.
 */
using System;
using System.IO;

namespace GateKeeper.BLE.TI
{
	class GAP_UpdateLinkParamReq : IHCISerializable
	{
		public ushort ConnectionHandle;
		public ushort IntervalMin = 0x0050;
		public ushort IntervalMax = 0x00A0;
		public ushort ConnectionLatency;
		public ushort ConnectionTimeout = 0x03E8;

		#region IHCISerializable implementation
		/// <summary>
		/// Five two-byte fields give 10 (0x0A).
		/// </summary>
		public byte DataLength { get { return 0x0A; } }

		public HCICmdOpcode OpCodeValue { get { return HCICmdOpcode.GAP_UpdateLinkParamReq; } }

		public byte[] ToBytes()
		{
			using (MemoryStream buf = new MemoryStream())
			{
				buf.Append((byte)0x01);
				buf.Append(BitConverter.GetBytes((ushort)OpCodeValue));
				buf.Append(DataLength);

				buf.Append(BitConverter.GetBytes(ConnectionHandle));
				buf.Append(BitConverter.GetBytes(IntervalMin));
				buf.Append(BitConverter.GetBytes(IntervalMax));
				buf.Append(BitConverter.GetBytes(ConnectionLatency));
				buf.Append(BitConverter.GetBytes(ConnectionTimeout));

				return buf.ToArray();
			}
		}
		#endregion
		public override string ToString()
		{
			// Only the type name is printed, none of the field values.
			return $"GAP_UpdateLinkParamReq";
		}
	}
}
