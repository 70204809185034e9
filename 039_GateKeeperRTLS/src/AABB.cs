/// <summary>
/// Axis-Aligned Bounding Box
/// </summary>
namespace GateKeeper.RTLS
{
	/// <summary>
	/// Size and Area can come out negative when Min exceeds Max on an axis; Area uses only X and Y,
	/// so the Z extent never counts.
	/// </summary>
	public struct AABB
	{
		/// <summary>
		/// Minimum coordinates of the box
		/// </summary>
		public Vector3 Min;

		/// <summary>
		/// Maximum coordinates of the box
		/// </summary>
		public Vector3 Max;

		/// <summary>
		/// The dimensions of the box
		/// </summary>
		public Vector3 Size => Max - Min;

		/// <summary>
		/// The center of the box
		/// </summary>
		public Vector3 Center => (Max + Min) * 0.5;

		/// <summary>
		/// The area of the box
		/// </summary>
		public double Area => (Max.X - Min.X) * (Max.Y - Min.Y);

		public AABB(Vector3 min, Vector3 max)
		{
			Min = min;
			Max = max;
		}

		/// <summary>
		/// Constructs an AABB using its center and radius
		/// </summary>
		public static AABB FromCenterRadius(Vector3 center, Vector3 radius)
		{
			// Radius is a per-axis half-extent: center (0,0,0) with radius (1,2,3) gives Min
			// (-1,-2,-3) and Max (1,2,3).
			return new AABB(center - radius, center + radius);
		}

		/// <summary>
		/// Combines two AABBs to create their union
		/// </summary>
		public AABB Union(AABB other)
		{
			return new AABB
			{
				Min = Min.Min(other.Min),
				Max = Max.Max(other.Max)
			};
		}
	}
}
