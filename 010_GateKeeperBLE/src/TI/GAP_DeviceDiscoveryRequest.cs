/*
 * Builds a discovery command frame with three parameter bytes after the header, written in this
 * order: mode, active-scan setting and white-list setting.
 */
using System;
using System.IO;

namespace GateKeeper.BLE.TI
{
	class GAP_DeviceDiscoveryRequest : IHCISerializable
	{
		/// <summary>
		/// The defaults request an active scan in All mode, and WhiteList starts at its enum's zero
		/// value.
		/// </summary>
		public GAP_DiscoveryMode Mode = GAP_DiscoveryMode.All;
		public GAP_EnableDisable ActiveScan = GAP_EnableDisable.Enable;
		public GAP_EnableDisable WhiteList;

		#region IHCISerializable implementation
		public byte DataLength { get { return 0x03; } }

		public HCICmdOpcode OpCodeValue { get { return HCICmdOpcode.GAP_DeviceDiscoveryRequest; } }

		public byte[] ToBytes()
		{
			using (MemoryStream buf = new MemoryStream())
			{
				buf.Append((byte)0x01);
				buf.Append(BitConverter.GetBytes((ushort)OpCodeValue));
				// This must match the three single-byte parameters appended below.
				buf.Append(DataLength);

				buf.Append((byte)Mode);
				buf.Append((byte)ActiveScan);
				buf.Append((byte)WhiteList);

				return buf.ToArray();
			}
		}
		#endregion
		public override string ToString()
		{
			return $"GAP_DeviceDiscoveryRequest" +
				$"\n\tMode = {Mode}" +
				$"\n\tActiveScan = {ActiveScan}" +
				$"\n\tWhiteList = {WhiteList}";
		}
	}
}
