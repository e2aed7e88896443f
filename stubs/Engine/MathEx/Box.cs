// Stand-in for the engine's Box (Engine.MathEx): the engine is the host program and is not rebuilt.
// An oriented box (centre, half sizes along the columns of Axis), computed for real.
using System;

namespace Engine.MathEx
{
	public struct Box
	{
		public Vec3 Center, Extents;
		public Mat3 Axis;

		public Box( Vec3 center, Vec3 extents, Mat3 axis ) { Center = center; Extents = extents; Axis = axis; }

		/// <summary>The local bounds turned by rotation and moved to position.</summary>
		public Box( ref Bounds bounds, ref Vec3 position, ref Mat3 rotation )
		{
			Center = position + rotation * bounds.GetCenter();
			Extents = bounds.GetSize() * .5f;
			Axis = rotation;
		}

		/// <summary>The smallest axis-aligned bounds holding the box.</summary>
		public Bounds ToBounds()
		{
			Vec3 e = Vec3.Zero;
			for( int n = 0; n < 3; n++ )
			{
				Vec3 row = n == 0 ? Axis.Item0 : n == 1 ? Axis.Item1 : Axis.Item2;
				e[ n ] = Math.Abs( row.X ) * Extents.X + Math.Abs( row.Y ) * Extents.Y + Math.Abs( row.Z ) * Extents.Z;
			}
			return new Bounds( Center - e, Center + e );
		}
	}
}
