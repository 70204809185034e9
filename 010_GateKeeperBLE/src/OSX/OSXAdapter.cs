/*
 * Implements the adapter on CoreBluetooth for scanning only. Connecting and listing connected
 * devices are not supported. StartScanning creates a central manager and begins scanning only once
 * that manager reports PoweredOn, while StopScanning disposes it so the next start begins afresh.
 * Each peripheral identifier gets a random 6-byte BTAddress that is reused for later
 * advertisements from it, so scan results from one peripheral keep one address. Only
 * advertisements that carry manufacturer data raise ScanReceived.
 */
using System;
using CoreBluetooth;
using System.Collections.Generic;

using Foundation;

namespace GateKeeper.BLE.OSX
{
	public class OSXAdapter : IBTAdapter
	{
		private CBCentralManager Manager;

		bool poweredOn = false;
		/// <summary>
		/// The map is never cleared, so a peripheral keeps its invented address across stop and
		/// start for as long as this adapter exists.
		/// </summary>
		private Dictionary<Guid, BTAddress> addressMap = new Dictionary<Guid, BTAddress>();
		private Random random = new Random();

		public OSXAdapter()
		{
        }

		public IEnumerable<IBTDevice> ConnectedDevices
		{
			get
			{
				throw new NotSupportedException();
			}
		}

		public string Name
		{
			get
			{
				return "OSX";
			}
		}

		public bool IsOpen
		{
			get
			{
				return poweredOn;
			}
		}

		public bool IsScanning
		{
			get
			{
				return Manager != null && Manager.IsScanning;
			}
		}

		public bool IsConnecting
		{
			get
			{
				throw new NotSupportedException();
			}
		}

		public EventHandler<BTScanResult> ScanReceived { get; set; }

		/// <summary>
		/// This sets the flag without checking the radio. The manager's UpdatedState handler later
		/// overwrites it with the real power state.
		/// </summary>
		public bool Open()
		{
			poweredOn = true;

			return poweredOn;
		}

		public void Close()
		{
			StopScanning();
			poweredOn = false;
		}

		/// <summary>
		/// This returns null for every address. Calls through IBTAdapter bind to the
		/// three-parameter overload below, which throws.
		/// </summary>
		public IBTDevice Connect(BTAddress address, int timeout = -1)
		{
			return null;
		}

		public void DisconnectAll()
		{
			throw new NotSupportedException();
		}

		#region Dispose

		/// <summary>
		/// Close already disposes the manager and sets it to null through StopScanning, so the
		/// null-conditional call here does nothing afterwards.
		/// </summary>
		public void Dispose()
		{
			Close();
			Manager?.Dispose();
		}

		#endregion

		public void StartScanning()
		{
			if (Manager != null)
			{
				return;
			}

			Manager = new CBCentralManager();

			Manager.UpdatedState += (sender, e) =>
			{
				if (Manager.State == CBCentralManagerState.PoweredOn)
				{
					poweredOn = true;
					// Passing null services scans for all peripherals, and AllowDuplicatesKey
					// reports every advertisement rather than only the first from each peripheral.
					Manager.ScanForPeripherals(null, new PeripheralScanningOptions()
					{
						AllowDuplicatesKey = true
					});
				}
				else
				{
					poweredOn = false;
				}
			};

			Manager.DiscoveredPeripheral += (sender, e) =>
			{
				Guid guid = new Guid(e.Peripheral.Identifier.GetBytes());

				if (!addressMap.ContainsKey(guid))
				{
					Byte[] address = new byte[6];
					random.NextBytes(address);
					addressMap[guid] = new BTAddress(address);
				}

				foreach (var data in e.AdvertisementData)
				{
					// Both Data and ManufacturerData in the result receive the same raw
					// manufacturer bytes.
					if (data.Key.Equals(new NSString("kCBAdvDataManufacturerData")))
					{
						Byte[] manufacturerRawData = (data.Value as NSData).ToArray();

						var scan = new BTScanResult()
						{
							Time = DateTime.Now,
							Name = e.Peripheral.Name,
							RSSI = (int)e.RSSI.Int32Value,
							Data = manufacturerRawData,
							ManufacturerData = manufacturerRawData,
							Address = addressMap[guid]
						};

						if (ScanReceived != null)
						{
							ScanReceived(this, scan);
						}
					}
				}

			};
		}

		public void StopScanning()
		{
			if (Manager == null)
			{
				return;
			}

			Manager.StopScan();
			Manager.Dispose();
			Manager = null;
		}

        public void CancelConnect()
        {
            throw new NotSupportedException();
        }

        public IBTDevice Connect(BTAddress address, int timeout = -1, bool iPhone = false)
        {
            throw new NotSupportedException();
        }
    }
}
