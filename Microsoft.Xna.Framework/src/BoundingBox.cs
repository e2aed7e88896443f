/*
 * Axis-aligned box stored as its Min and Max corners. Contains sorts a point into outside, on the
 * surface, or strictly inside, and Equals compares both corners.
 */
using System;
using System.Runtime.InteropServices;

namespace Microsoft.Xna.Framework
{
	[StructLayout(LayoutKind.Sequential)]
	public struct BoundingBox : IEquatable<BoundingBox>
	{
		#region Public Fields

		public Vector3 Max;
		public Vector3 Min;

		#endregion Public Fields


		#region Public Constructors

		public BoundingBox(Vector3 min, Vector3 max)
		{
			this.Min = min;
			this.Max = max;
		}

		#endregion Public Constructors

		#region Public Methods

		/// <summary>
		/// A point is first ruled out if any coordinate lies beyond the box; only then does the
		/// equality test run. For Min (0,0,0) and Max (1,1,1), the point (1, 0.5, 0.5) gives
		/// Intersects, (0.5, 0.5, 0.5) gives Contains, and (2, 0.5, 0.5) gives Disjoint.
		/// </summary>
		public ContainmentType Contains(Vector3 point)
		{
			//first check if point is in box
			if (point.X < this.Min.X ||
			    point.X > this.Max.X ||
			    point.Y < this.Min.Y ||
			    point.Y > this.Max.Y ||
			    point.Z < this.Min.Z ||
			    point.Z > this.Max.Z)
				return ContainmentType.Disjoint;

			//second check if its in the edges
			if (point.X == this.Min.X ||
			    point.X == this.Max.X ||
			    point.Y == this.Min.Y ||
			    point.Y == this.Max.Y ||
			    point.Z == this.Min.Z ||
			    point.Z == this.Max.Z)
				return ContainmentType.Intersects;

			//otherwise it has to be inside
			return ContainmentType.Contains;
		}


		public bool Equals(BoundingBox other)
		{
			return ((Min == other.Min) && (Max == other.Max));
		}

		#endregion Methods
	}
}
