/*
 * Decodes three GAP events from little-endian byte payloads, each parsed once in its constructor
 * into public fields. GAP_DeviceInformation reads a scan report header, then walks its advertising
 * data as length/type/value records. A matching record type fills Flags, Name, Appearance,
 * TxPower, ManuSpecificData or ServiceUUIDData. GAP_EstablishLink reads a fixed-layout link event,
 * and GAP_TerminateLink reads a handle and a reason.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace GateKeeper.BLE.TI
{
	#region GAP_DeviceDiscovery
	public class GAP_DeviceInformation
	{
		public HCI_StatusCodes Status;
		public GAP_EventType EventType;
		public GAP_AddrType AddrType;
		public byte[] DevAddr;
		public sbyte Rssi;
		public byte DataLength;
		public byte[] Data;

		public GAP_Appearance Appearance { get; set; }
		public GAP_Flags Flags { get; set; }
		public sbyte TxPower { get; set; }
		public string Name { get; set; }
		public byte[] ManuSpecificData { get; set; }
		public byte[] ServiceUUIDData { get; set; }

		public GAP_DeviceInformation(byte[] data)
		{
			using (MemoryStream buf = new MemoryStream(data))
			using (BinaryReader rd = new BinaryReader(buf))
			{
				Status = (HCI_StatusCodes) rd.ReadByte();
				EventType = (GAP_EventType) rd.ReadByte();
				AddrType =  (GAP_AddrType) rd.ReadByte();
				// The address bytes are reversed after reading, so DevAddr holds them in the
				// opposite order from the payload; ToString formats that array through BTAddress.
				DevAddr = rd.ReadBytes(HCIevent.PacketBytes.BTAddrLength).Reverse().ToArray();
				// Subtracting 256 and casting reinterprets the byte as signed in the default
				// unchecked context. For example, 0xC4 (196) gives -60, and 0x0A gives -246, which
				// wraps back to 10.
				Rssi = (sbyte) (rd.ReadByte() - 256);
				DataLength = rd.ReadByte();
				// Data can be shorter than DataLength if the payload ends early; the loop below
				// walks only the bytes actually read.
				Data = rd.ReadBytes(DataLength);
			}

			using (MemoryStream buf = new MemoryStream(Data))
			using (BinaryReader rd = new BinaryReader(buf))
			{
				// Each record starts with a length byte that counts the type byte plus the value,
				// so the value has len-1 bytes; len 5 with a name type gives a 4-character name.
				while(buf.Position < buf.Length)
				{
					byte len = rd.ReadByte();
					// A zero length ends parsing even if bytes remain.
					if (len == 0)
						break;
					GAP_AdTypes adType = (GAP_AdTypes) rd.ReadByte();
					switch (adType)
					{
						case GAP_AdTypes.GAP_ADTYPE_FLAGS:
							try
							{
								// Flags, Appearance and TxPower read a fixed 1, 2 and 1 bytes,
								// whatever len says.
								Flags = (GAP_Flags) rd.ReadByte();
							}
							catch (Exception)
							{
								throw;
							}
							break;
						case GAP_AdTypes.GAP_ADTYPE_LOCAL_NAME_SHORT:
							try
							{
								// If both a short and a complete name record appear, whichever
								// comes later overwrites Name.
								Name = Encoding.ASCII.GetString(rd.ReadBytes(len-1));
							}
							catch (Exception)
							{
								throw;
							}
							break;
						case GAP_AdTypes.GAP_ADTYPE_LOCAL_NAME_COMPLETE:
							try
							{
								Name = Encoding.ASCII.GetString(rd.ReadBytes(len-1));
							}
							catch (Exception)
							{
								throw;
							}
							break;
						case GAP_AdTypes.GAP_ADTYPE_APPEARANCE:
							try
							{
								Appearance = (GAP_Appearance) rd.ReadUInt16();
							}
							catch (Exception)
							{
								throw;
							}
							break;
						case GAP_AdTypes.GAP_ADTYPE_MANUFACTURER_SPECIFIC:
							try
							{
								ManuSpecificData = rd.ReadBytes(len-1);
							}
							catch (Exception)
							{
								throw;
							}
							break;
						case GAP_AdTypes.GAP_ADTYPE_POWER_LEVEL:
							try
							{
								TxPower = rd.ReadSByte();
							}
							catch (Exception)
							{
								throw;
							}
							break;
						case GAP_AdTypes.GAP_ADTYPE_32BIT_COMPLETE:
							try
							{
								ServiceUUIDData = rd.ReadBytes(len-1);
							}
							catch(Exception)
							{
								throw;
							}
							break;
						default:
							// Unknown record types are skipped by moving the stream position past
							// their len-1 value bytes.
							buf.Position += (len-1);
							break;
					}
				}
			}
		}
		public override string ToString()
		{
			return $"GAP_DeviceInformation" +
				$"\n\tStatus = {Status}" +
				$"\n\tEventType = {EventType}" +
				$"\n\tAddrType = {AddrType}" +
				$"\n\tDevAddr = {new BTAddress(DevAddr)}" +
				$"\n\tRssi = {Rssi}" +
				$"\n\tDataLength = {DataLength}" +
				$"\n\tData = {BitConverter.ToString(Data ?? new byte[0])}";
		}
	}
	#endregion

	/// <summary>
	/// Reads its fields in a fixed order with no length checks, so a payload that ends before
	/// ClockAccuracy throws EndOfStreamException from BinaryReader.
	/// </summary>
	public class GAP_EstablishLink
	{
		public HCI_StatusCodes Status;
		public GAP_AddrType DevAddrType;
		public byte[] DevAddr;
		public ushort ConnHandle;
		public ushort ConnInterval;
		public ushort ConnLatency;
		public ushort ConnTimeout;
		public byte ClockAccuracy;

		public GAP_EstablishLink(byte[] data)
		{
			using (MemoryStream buf = new MemoryStream(data))
			using (BinaryReader rd = new BinaryReader(buf))
			{
				Status = (HCI_StatusCodes) rd.ReadByte();
				DevAddrType = (GAP_AddrType) rd.ReadByte();
				// The address bytes are reversed the same way as in GAP_DeviceInformation.
				DevAddr = rd.ReadBytes(HCIevent.PacketBytes.BTAddrLength).Reverse().ToArray();
				ConnHandle = rd.ReadUInt16();
				ConnInterval = rd.ReadUInt16();
				ConnLatency = rd.ReadUInt16();
				ConnTimeout = rd.ReadUInt16();
				ClockAccuracy = rd.ReadByte();
			}
		}
		public override string ToString()
		{
			return $"GAP_EstablishLink" +
				$"\n\tStatus = {Status}" +
				$"\n\tDevAddrType = {DevAddrType}" +
				$"\n\tDevAddr = {new BTAddress(DevAddr)}" +
				$"\n\tConnHandle = {ConnHandle}" +
				$"\n\tConnInterval = {ConnInterval}" +
				$"\n\tConnLatency = {ConnLatency}" +
				$"\n\tConnTimeout = {ConnTimeout}" +
				$"\n\tClockAccuracy = {ClockAccuracy}";
		}
	}

	public class GAP_TerminateLink
	{
		public HCI_StatusCodes Status;
		public ushort ConnectionHandle;
		public GAP_TerminationReason Reason;

		/// <summary>
		/// Reads exactly four bytes: status, a little-endian handle, then the reason.
		/// </summary>
		public GAP_TerminateLink(byte[] data)
		{
			using (MemoryStream buf = new MemoryStream(data))
			using (BinaryReader rd = new BinaryReader(buf))
			{
				Status = (HCI_StatusCodes) rd.ReadByte();
				ConnectionHandle = rd.ReadUInt16();
				Reason = (GAP_TerminationReason) rd.ReadByte();
			}
		}
		public override string ToString()
		{
			return $"GAP_TerminateLink" +
				$"\n\tStatus = {Status}" +
				$"\n\tConnectionHandle = {ConnectionHandle}" + 
				$"\n\tReason = {Reason}";
		}
	}
}
