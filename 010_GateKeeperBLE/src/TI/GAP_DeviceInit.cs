/*
 * Builds the device init command frame. After the header it writes the profile role, the
 * scan-response limit, two fixed-size key arrays and a sign counter.
 */
using System;
using System.IO;
using System.Text;

namespace GateKeeper.BLE.TI
{
	public class GAP_DeviceInit : IHCISerializable
	{
		/// <summary>
		/// Both key arrays must be exactly this size, and ToBytes rejects replaced arrays of any
		/// other length before writing.
		/// </summary>
		public const byte IRKSize = 0x10;
		public const byte CSRKSize = 0x10;

		public GAP_Profile ProfileRole = GAP_Profile.Central;
		public byte MaxScanResponses = 0x12;
		public byte[] IRK = new byte[IRKSize];
		public byte[] CSRK = new byte[CSRKSize];
		public uint SignCounter = 0x00000001;

		#region IHCISerializable implementation
		public byte DataLength { get { return 0x06; } }

		public HCICmdOpcode OpCodeValue { get { return HCICmdOpcode.GAP_DeviceInit; } }

		public byte[] ToBytes()
		{
			if (IRK.Length != IRKSize)
				throw new InvalidOperationException("irkSize doesn't match irkLength");

			if (CSRK.Length != CSRKSize)
				throw new InvalidOperationException("csrkSize doesn't match csrkLength");

			using (MemoryStream buf = new MemoryStream())
			{
				buf.Append((byte)0x01);
				buf.Append(BitConverter.GetBytes((ushort)OpCodeValue));
				// The length covers the 6 fixed bytes plus both keys: 6 + 16 + 16 = 38 (0x26).
				// This matches the 1 + 1 + 16 + 16 + 4 bytes appended below.
				buf.Append((byte)(DataLength + IRKSize + CSRKSize));

				buf.Append((byte)ProfileRole);
				buf.Append(MaxScanResponses);
				// The keys go through AppendLittleEndian, while SignCounter uses BitConverter's
				// byte order.
				buf.AppendLittleEndian(IRK);
				buf.AppendLittleEndian(CSRK);
				buf.Append(BitConverter.GetBytes(SignCounter));

				return buf.ToArray();
			}
		}
		#endregion
		public override string ToString()
		{
			return $"GAP_DeviceInit" +
				$"\n\tProfileRole = {ProfileRole}" +
				$"\n\tMaxScanResponses = {MaxScanResponses}" +
				$"\n\tIRK = {BitConverter.ToString(IRK ?? new byte[0])}" +
				$"\n\tCSRK = {BitConverter.ToString(CSRK ?? new byte[0])}" +
				$"\n\tSignCounter = {SignCounter}";

		}
	}
}
