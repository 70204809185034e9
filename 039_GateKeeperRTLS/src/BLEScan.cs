using System;

namespace GateKeeper.RTLS
{
	public class BLEScan
	{
		/// <summary>
		/// MEASURED_POWER is the RSSI at which Distance is exactly 1; N is the path-loss exponent
		/// in the formula below.
		/// </summary>
		private const double MEASURED_POWER = -40.0;
		private const double N = 1.0;

		/// <summary>
		/// Time when this measurement was taken
		/// </summary>
		public DateTime Time { get; private set; }

		/// <summary>
		/// The reference position of the BLE beacon
		/// </summary>
		public Vector3 Reference { get; private set; }

		/// <summary>
		/// The RSSI value
		/// </summary>
		public double RSSI { get; private set; }

		/// <summary>
		/// The distance from the reference computed using the RSSI
		/// </summary>
		public double Distance { get; private set; }

		/// <summary>
		/// Axis aligned bounding box that holds the distance from reference computed using RSSI
		/// </summary>
		public AABB Bounds
		{
			get
			{
				// A cube of half-width Distance on every axis, so it encloses the whole sphere of
				// that radius.
				Vector3 r = new Vector3(Distance, Distance, Distance);
				return new AABB(Reference - r, Reference + r);
			}
		}

		public BLEScan(DateTime time, Vector3 reference, double rssi)
		{
			this.Time = time;
			this.Reference = reference;
			this.RSSI = rssi;
			// Log-distance model: RSSI -50 gives 10^((-40+50)/10) = 10, RSSI -40 gives 1, and a
			// stronger signal gives less than 1. The result is always positive.
			this.Distance = Math.Pow(10.0, (MEASURED_POWER - RSSI) / (10.0 * N));
		}

		public override string ToString()
		{
			return $"{Time} - {Reference}: {RSSI}";
		}

		/// <summary>
		/// Computes the probability that a given location is the correct position of the sensor taken into account RSSI value (via Reference and Distance)
		/// </summary>
		/// <param name="location">The location to test</param>
		/// <returns>The probility of correctness</returns>
		public double ComputeProbability(Vector3 location)
		{
			var locationDistance = (location - Reference).Length;

			// This is a step, not a density: 1.0 strictly inside the sphere and 0.1 on or outside
			// it.
			if ((location - Reference).Length < Distance)
				return 1.0;
			else
				return 0.1;
		}

		private double Normal(double x, double mean, double std)
		{
			return Math.Exp(-((x - mean) * (x - mean)) / (2.0 * std * std)) / (std * Math.Sqrt(2.0 * Math.PI));
		}
	}
}
