using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace GateKeeper.RTLS
{
	/// <summary>
	/// location is null when the engine has no entry for deviceID.
	/// </summary>
	public delegate void LocationUpdatedHandler(string deviceID, DateTime time, Location ? location);

	/// <summary>
	/// Wrapper that waits for BLEScans via network, computes the location of a device and sends the information out to consumers.
	/// </summary>
	public class LocationProvider	: IDisposable
	{
		/// <summary>
		/// Called when the location has been updated
		/// </summary>
		public event LocationUpdatedHandler OnLocationUpdated;

		/// <summary>
		/// Underlying algorithmic engine
		/// </summary>
		public ILocationEngine Engine { get; private set; }

		/// <summary>
		/// How often the LocationProvider provides a location update
		/// </summary>
		public double LocationUpdateInterval { get; set; } = 4.0;

		private Dictionary<string, DateTime> lastLocationTime;
		private ConcurrentDictionary<string, bool> newData;
		private Task tcpTask;
		private Task locationTask;
		private CancellationTokenSource tokenSource;
		private TcpListener tcp;

		public LocationProvider(ILocationEngine engine)
		{
			Engine = engine;
		}

		/// <summary>
		/// Starts the internally used listener and solver tasks
		/// </summary>
		/// <param name="address">The IP end point where to listen for clients reporting BLEScans</param>
		public void Start(IPEndPoint address)
		{
			lock (this)
			{
				// A second Start before Stop does nothing. Each new Start discards the per-device
				// timing and pending flags.
				if (tcpTask == null)
				{
					lastLocationTime = new Dictionary<string, DateTime>();
					newData = new ConcurrentDictionary<string, bool>();
					tcp = new TcpListener(address);
					tokenSource = new CancellationTokenSource();
					tcpTask = Task.Run(() => ListenForClients());
					locationTask = Task.Run(() => ComputeLocations());
				}
			}
		}

		/// <summary>
		/// Stops the internally used listener and solver tasks
		/// </summary>
		public void Stop()
		{
			lock (this)
			{
				if (tcpTask != null)
				{
					// Stopping the listener first makes a blocked AcceptTcpClient throw
					// SocketException; cancelling the token alone would leave the accept loop
					// stuck.
					tcp.Stop();
					tokenSource.Cancel();

					// Both loops end before the tasks are cleared, and the lock stays held, so a
					// later Start cannot overlap the old loops.
					locationTask.Wait();
					tcpTask.Wait();

					tcpTask = null;
					locationTask = null;
				}
			}
		}

		/// <summary>
		/// Required to implement IDisposable
		/// </summary>
		public void Dispose()
		{
			Stop();
		}

		private void ComputeLocations()
		{
			while (!tokenSource.IsCancellationRequested)
			{
				Thread.Sleep(10);
				foreach (var kvp in newData)
				{
					// A device is reported only if it has new scans, and at most once per
					// LocationUpdateInterval seconds. Until then its flag stays set.
					if (lastLocationTime.ContainsKey(kvp.Key) && (DateTime.Now - lastLocationTime[kvp.Key]).TotalSeconds <= LocationUpdateInterval)
						continue;

					var location = Engine.ComputeLocation(kvp.Key);
					var time = DateTime.Now;
					// lastLocationTime is a plain Dictionary and is touched only by this loop.
					lastLocationTime[kvp.Key] = time;
					// Handlers run on this loop thread, so a slow subscriber delays every device.
					OnLocationUpdated?.Invoke(kvp.Key, time, location);
					newData.TryRemove(kvp.Key, out _);
				}
			}
		}

		private void ListenForClients()
		{
			tcp.Start();

			while (!tokenSource.IsCancellationRequested)
			{
				try
				{
					var stream = tcp.AcceptTcpClient().GetStream();
					var reader = new BinaryReader(stream);
					// Each connection gets its own reader task, which runs until cancellation; any
					// read error or disconnect ends it silently.
					Task.Run(() =>
					{
						try
						{
							while (!tokenSource.IsCancellationRequested)
							{
								// BLE scan data packet:
								// DeviceID (string)
								//  + time (long) -> DateTime.FromBinary(time)
								//  + x (double), y (double), z(double)
								//  + RSSI (int)

								var id = reader.ReadString();
								// The read order must match SensorClient.DepositScan: string,
								// Int64 time from ToBinary, three doubles, then Int32 RSSI.
								var time = DateTime.FromBinary(reader.ReadInt64());
								var x = reader.ReadDouble();
								var y = reader.ReadDouble();
								var z = reader.ReadDouble();
								var rssi = reader.ReadInt32();

								Engine.DepositScan(id, new BLEScan(time, new Vector3(x, y, z), rssi));
								// The flag is set after the deposit, so the reporter never sees
								// the flag before the engine has the scan.
								newData[id] = true;
							}
						}
						catch (Exception) { }
					});
				}
				catch (SocketException)
				{
					break;
				}
				catch (Exception)
				{
				}
			}
		}
	}
}
