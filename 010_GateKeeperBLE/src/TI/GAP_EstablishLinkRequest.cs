/*
 * Builds a link request frame carrying the high-duty-cycle flag, the white-list flag, the peer
 * address type and a six-byte peer address.
 */
using System;
using System.IO;

namespace GateKeeper.BLE.TI
{
	public class GAP_EstablishLinkRequest : IHCISerializable
	{
		public const byte PeerAddrSize = 0x06;
		public byte[] PeerAddr = new byte[PeerAddrSize];
		public GAP_EnableDisable HighDutyCycle;
		public GAP_EnableDisable WhiteList;
		public GAP_AddrType AddrTypePeer;

		#region IHCISerializable implementation
		/// <summary>
		/// Three single-byte fields plus the 6-byte address give 9.
		/// </summary>
		public byte DataLength { get { return 0x09; } }

		public HCICmdOpcode OpCodeValue { get { return HCICmdOpcode.GAP_EstablishLinkRequest; } }

		public byte[] ToBytes()
		{
			// A PeerAddr of any other length would make the frame disagree with DataLength, so it
			// is rejected before any bytes are written.
			if (PeerAddr.Length != PeerAddrSize)
				throw new InvalidOperationException("peerAddrSize doesn't match peerAddrLength");

			using (MemoryStream buf = new MemoryStream())
			{
				buf.Append((byte)0x01);
				buf.Append(BitConverter.GetBytes((ushort)OpCodeValue));
				buf.Append(DataLength);

				buf.Append((byte)HighDutyCycle);
				buf.Append((byte)WhiteList);
				buf.Append((byte)AddrTypePeer);

				// The address is written through AppendLittleEndian, unlike the single-byte fields
				// before it.
				buf.AppendLittleEndian(PeerAddr);

				return buf.ToArray();
			}
		}
		#endregion

		public override string ToString()
		{
			return $"GAP_EstablishLinkRequest" +
				$"\n\tHighDutyCycle = {HighDutyCycle}" +
				$"\n\tWhiteList = {WhiteList}" +
				$"\n\tAddrTypePeer = {AddrTypePeer}" +
				$"\n\tPeerAddr = {new BTAddress(PeerAddr)}";
		}
	}
}
