namespace GateKeeper.RTLS
{
	/// <summary>
	/// Represents the computed location information for a Tag
	/// </summary>
	public struct Location
	{
		/// <summary>
		/// The computed position based on all the information we have
		/// </summary>
		public Vector3 Position;

		/// <summary>
		/// The variance of the position value given the information we have
		/// </summary>
		public Vector3 Variance;

		public override string ToString()
		{
			// Doubled braces print literal braces, giving text like "{ Position = ..., Variance =
			// ... }".
			return $"{{ Position = {Position}, Variance = {Variance} }}";
		}
	}
}
