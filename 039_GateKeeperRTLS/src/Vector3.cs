using System;

/// <summary>
/// A point or extent in space, in double precision
/// </summary>
namespace GateKeeper.RTLS
{
	public struct Vector3
	{
		public double X;
		public double Y;
		public double Z;

		public Vector3(double x, double y, double z)
		{
			X = x;
			Y = y;
			Z = z;
		}

		/// <summary>
		/// Euclidean length
		/// </summary>
		public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);

		public Vector3 Min(Vector3 other) => new Vector3(Math.Min(X, other.X), Math.Min(Y, other.Y), Math.Min(Z, other.Z));

		public Vector3 Max(Vector3 other) => new Vector3(Math.Max(X, other.X), Math.Max(Y, other.Y), Math.Max(Z, other.Z));

		public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.X + b.X, a.Y + b.Y, a.Z + b.Z);

		public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.X - b.X, a.Y - b.Y, a.Z - b.Z);

		public static Vector3 operator *(Vector3 a, double s) => new Vector3(a.X * s, a.Y * s, a.Z * s);

		public override string ToString() => $"({X}, {Y}, {Z})";
	}
}
