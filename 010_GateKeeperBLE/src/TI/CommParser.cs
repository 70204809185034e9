using System;
using System.Collections.Generic;

namespace GateKeeper.BLE.TI
{
	/// <summary>
	/// Collects the bytes read from the dongle and cuts them into HCI events: packet type 0x04,
	/// event code, length, then that many payload bytes. Bytes of an event not yet complete are
	/// kept for the next call.
	/// </summary>
	internal class CommParser
	{
		List<byte> buffer = new List<byte>();

		public CommParser()
		{}

		public void EnQueueData(byte[] data)
		{
			lock (buffer)
				buffer.AddRange(data);
		}

		/// <summary>
		/// Returns the next whole event, or null while none is buffered. For a vendor event (0xFF)
		/// Event is the first two payload bytes, little endian, and Data starts after them at the
		/// status byte; for other events Data is the whole payload.
		/// </summary>
		public HCIEvent ParseData()
		{
			lock (buffer)
			{
				// Bytes before a packet type of 0x04 belong to no event and are dropped.
				while (buffer.Count > 0 && buffer[0] != (byte)HCIPacketType.Event)
					buffer.RemoveAt(0);

				if (buffer.Count < 3 || buffer.Count < buffer[2] + 3)
					return null;

				var code = (HCIEvtCode)buffer[1];
				var payload = buffer.GetRange(3, buffer[2]).ToArray();
				buffer.RemoveRange(0, payload.Length + 3);

				var evt = new HCIEvent { EventCode = code, Data = payload };

				if (code == HCIEvtCode.HCI_LE_ExtEvent && payload.Length >= 2)
				{
					evt.Event = (HCIEvtOpCode)BitConverter.ToUInt16(payload, 0);
					evt.Data = new byte[payload.Length - 2];
					Array.Copy(payload, 2, evt.Data, 0, evt.Data.Length);
				}

				return evt;
			}
		}
	}
}
