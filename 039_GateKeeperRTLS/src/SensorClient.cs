using System;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace GateKeeper.RTLS
{
	public class SensorClient	: IDisposable
	{
		private TcpClient client;

		/// <summary>
		/// Whether the client is connected to the LocationProvider or not
		/// </summary>
		public bool Connected
		{
			get
			{
				lock (this)
				{
					// Every access to client takes this lock, which covers Connect, Disconnect and
					// DepositScan.
					return client != null && client.Connected;
				}
			}
		}

		/// <summary>
		/// Connects to a LocationProvider server which is expected to receive scans
		/// </summary>
		/// <param name="server">The IP end point of the LocationProvider</param>
		/// <returns>true if connection was successful, false otherwise</returns>
		public bool Connect(IPEndPoint server)
		{
			if (server == null)
				throw new ArgumentNullException(nameof(server));

			// An existing live connection is kept, and false is returned.
			if (Connected)
				return false;

			try
			{
				// The connection is made outside the lock, so a slow connect does not block
				// Connected or DepositScan.
				var client = new TcpClient();
				client.Connect(server);

				lock (this)
				{
					this.client = client;
				}

				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}

		/// <summary>
		/// Disconnects the client from the server
		/// </summary>
		public void Disconnect()
		{
			lock (this)
			{
				// After the first call, repeated calls do nothing.
				if (client != null)
				{
					client.Dispose();
					client = null;
				}
			}
		}

		/// <summary>
		/// Required to implement IDisposable
		/// </summary>
		public void Dispose()
		{
			Disconnect();
		}

		/// <summary>
		/// Transmits a given scan to the LocationProvider
		/// </summary>
		/// <param name="time">The time the measurement was taken</param>
		/// <param name="reference">The reference position of the BLE sensor</param>
		/// <param name="rssi">The RSSI value in dBm of the sensor</param>
		/// <returns>true if transmission was successful, false otherwise</returns>
		public bool DepositScan(string id, DateTime time, Vector3 reference, int rssi)
		{
			lock (this)
			{
				// TcpClient.Connected reflects the last I/O, so a dropped peer may only show up as
				// a failed write.
				if (client != null && client.Connected)
				{
					try
					{
						// The writer is left undisposed because disposing a BinaryWriter closes
						// the underlying network stream.
						var writer = new BinaryWriter(client.GetStream());
						writer.Write(id);
						writer.Write(time.ToBinary());
						writer.Write(reference.X);
						writer.Write(reference.Y);
						writer.Write(reference.Z);
						writer.Write(rssi);
						writer.Flush();

						return true;
					}
					catch (Exception)
					{
						// Any write failure drops the connection, and the caller must call Connect
						// again before the next deposit.
						client.Dispose();
						client = null;
						return false;
					}
				}

				return false;
			}
		}
	}
}
