namespace GateKeeper.RTLS
{
	/// <summary>
	/// Interface to use when implementing a location solver
	/// </summary>
	public interface ILocationEngine
	{
		/// <summary>
		/// Used to add a new BLEScan of a device with provided ID
		/// </summary>
		/// <param name="id">The ID of the device</param>
		/// <param name="scan">The scan</param>
		void DepositScan(string id, BLEScan scan);

		/// <summary>
		/// Used to compute the location of a device
		/// </summary>
		/// <param name="id">The ID of the device whose location is wanted</param>
		/// <returns>The computed location, or null if not known</returns>
		Location? ComputeLocation(string id);
	}
}
