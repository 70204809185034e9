/*
 * Represents one connection held by a TIAdapter and forwards every operation to that adapter with
 * its link handle. Methods that take a characteristic handle adjust it before forwarding: plus 1
 * for the value and plus 2 for the notification descriptor. IsConnected raises Disconnected only
 * when it changes from true to false. The adapter delivers incoming values through
 * PassNotification, which raises CharacteristicNotification.
 */
using System;
using System.Collections.Generic;

namespace GateKeeper.BLE.TI
{
	class TIDevice : IBLEDevice
	{
		/// <summary>
		/// The constructor accepts only a TIAdapter, so this cast always yields the adapter that
		/// was passed in.
		/// </summary>
		TIAdapter TI
		{
			get { return Adapter as TIAdapter; }
		}

		public IBLEAdapter Adapter
		{
			get;
			private set;
		}

		public BTAddress Address
		{
			get;
			private set;
		}

		bool isConnected;

		/// <summary>
		/// This is the link handle that identifies the connection to the adapter. It is separate
		/// from the attribute handles that callers pass to the methods.
		/// </summary>
		private ushort handle;

		public bool IsConnected
		{
			get { return isConnected; }
			set
			{
				// Disconnected is raised before the field changes, so handlers still see
				// IsConnected as true. Setting false again raises nothing further.
				if (!value && isConnected)
				{
					if (Disconnected != null)
					{
						Disconnected (this, null);
					}
				}

				isConnected = value;
			}
		}

		public event EventHandler Disconnected;

		public event EventHandler<ValueNotificationEventArgs> CharacteristicNotification;

		public TIDevice(TIAdapter adapter, BTAddress address, ushort handle)
		{
			this.handle = handle;
			Adapter = adapter;
			Address = address;
			this.IsConnected = true;
		}

		public void Dispose()
		{
			Disconnect ();
		}

		public bool Disconnect()
		{
			if (!IsConnected)
				return false;
			return TI.Disconnect(handle);
		}

		public int? ReadRSSI()
		{
			return TI.ReadRSSI(handle);
		}

		public Dictionary<ushort, byte[]> DiscoverAllCharacteristics(ushort handle)
		{
			return TI.DiscoverAllCharactersitics(this.handle);
		}

		public ushort[] FindCharacteristicHandle(byte[] uuid)
		{
			if (uuid == null) return null;
			return TI.FindCharacteristicHandle(handle, uuid);
		}

		public byte[] ReadCharacteristicValue (ushort charHandle)
		{
			// The cast wraps on overflow. A charHandle of 2 reads attribute 3, and 0xFFFF becomes
			// 0.
			return TI.ReadCharacteristicValue (handle, (ushort)(charHandle+1));
		}

		public AttributeValue[] ReadCharacteristicValue(byte[] uuid)
		{
			if (uuid == null) return null;
			return TI.ReadCharacteristicValue(handle, uuid);
		}

		public bool WriteCharacteristicValue(ushort charHandle, byte[] data, bool command = false)
		{
			if (data == null) return false;
			return TI.WriteCharacteristicValue (handle, (ushort)(charHandle+1), data, command);
		}

		/// <summary>
		/// The first handle found for the UUID is used, plus 1 for its value. A null argument or a
		/// UUID with no match returns false without writing.
		/// </summary>
		public bool WriteCharacteristicValue(byte[] uuid, byte[] data, bool command = false)
		{
			if (uuid == null || data == null) return false;
			var handle = TI.FindCharacteristicHandle(this.handle, uuid);
			if (handle == null || handle.Length == 0) return false;
			return TI.WriteCharacteristicValue(this.handle, (ushort)(handle[0]+1), data, command);
		}

		public bool EnableCharacteristicNotification(byte[] uuid)
		{
			if (uuid == null) return false;
			var handle = TI.FindCharacteristicHandle(this.handle, uuid);
			if (handle == null || handle.Length == 0) return false;
			// The handle plus 2 addresses the client configuration descriptor, where {1,0} is the
			// little-endian GATT value that turns notifications on.
			return TI.WriteCharacteristicValue(this.handle, (ushort)(handle[0] + 2), new byte[] { 1, 0 });
		}

		public bool EnableCharacteristicNotification(ushort charHandle)
		{
			return TI.WriteCharacteristicValue(this.handle, (ushort)(charHandle + 2), new byte[] { 1, 0 });
		}


		public bool DisableCharacteristicNotification(ushort charHandle)
		{
			// Writing {0,0} to the same descriptor turns notifications and indications off.
			return TI.WriteCharacteristicValue(this.handle, (ushort)(charHandle + 2), new byte[] { 0 ,0});
		}

		/// <summary>
		/// The event is raised synchronously on the adapter's calling thread. With no subscribers
		/// the value is dropped.
		/// </summary>
		internal void PassNotification (ushort charHandle, byte[] data)
		{
			CharacteristicNotification?.Invoke(this, new ValueNotificationEventArgs()
			{
				CharacteristicHandle = charHandle,
				Data = data
			});
		}
	}
}
