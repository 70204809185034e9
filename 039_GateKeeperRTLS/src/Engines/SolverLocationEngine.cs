/*
 * Keeps a running location estimate per device id and pulls it toward each scan's beacon
 * reference. DepositScan retries until a compare-and-swap succeeds; ComputeLocation returns the
 * stored estimate or null.
 */
using System;
using System.Collections.Concurrent;

namespace GateKeeper.RTLS.Engines
{
	public class SolverLocationEngine	: ILocationEngine
	{
		private ConcurrentDictionary<string, Location> locations = new ConcurrentDictionary<string, Location>();

		public Location? ComputeLocation(string id)
		{
			if (locations.TryGetValue(id, out var location))
				return location;

			return null;
		}

		public void DepositScan(string id, BLEScan scan)
		{
			Location old, _new;
			Vector3 dir;
			double dist, weight;

			do
			{
				old = locations.GetOrAdd(id, _ => new Location
				{
					Position = scan.Reference,
					Variance = new Vector3(scan.Distance, scan.Distance, 0.0)
				});

				dir = scan.Reference - old.Position;
				dist = dir.Length;

				// A scan nearer than one unit gets full weight; a distance of 4 gives weight 0.25.
				weight = Math.Min(1.0, 1.0 / scan.Distance);

				// This moves the position by weight * dir / 2, so with weight 0.25 it goes an
				// eighth of the way to the reference.
				_new = new Location
				{
					Position = old.Position * 0.5 + (old.Position + dir * weight) * 0.5,
					Variance = old.Variance * (1.0 - weight) + new Vector3(dist, dist, 0.0) * weight
				};
			}
			while (!locations.TryUpdate(id, _new, old));
		}
	}
}
