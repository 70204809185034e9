/*
 * Builds a command frame that sets one parameter, given as a one-byte id followed by a two-byte
 * value.
 */
using System;
using System.IO;

namespace GateKeeper.BLE.TI
{
	public class GAP_SetParam : IHCISerializable
	{
		/// <summary>
		/// One id byte plus two value bytes give 3.
		/// </summary>
		public byte DataLength { get { return 0x03; } }

		public HCICmdOpcode OpCodeValue { get { return HCICmdOpcode.GAP_SetParam; } }

		public GAP_ParamId ParamId = GAP_ParamId.TGAP_SM_TIMEOUT;
		public ushort ParamValue = 0x0001;

		public byte[] ToBytes()
		{
			using (MemoryStream buf = new MemoryStream())
			{
				buf.Append((byte)0x01);
				buf.Append(BitConverter.GetBytes((ushort)OpCodeValue));
				buf.Append(DataLength);

				buf.Append((byte)ParamId);
				// ParamValue's bytes come from BitConverter, so they follow the machine's byte
				// order.
				buf.Append(BitConverter.GetBytes(ParamValue));

				return buf.ToArray();
			}
		}
		public override string ToString()
		{
			return $"GAP_SetParam" +
				$"\n\tParamId = {ParamId}" +
				$"\n\tParamValue = {ParamValue}";
		}
	}
}
