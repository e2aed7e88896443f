// Stand-in for the engine's Bounds (Engine.MathEx): the engine is the host program and is not rebuilt.
// An axis-aligned box from Minimum to Maximum, computed for real.
using System;

namespace Engine.MathEx
{
	public struct Bounds
	{
		public Vec3 Minimum, Maximum;

		public static readonly Bounds Zero = new Bounds( Vec3.Zero, Vec3.Zero );
		/// <summary>Holds no point: adding any point or bounds gives exactly that.</summary>
		public static readonly Bounds Cleared = new Bounds( new Vec3( float.MaxValue, float.MaxValue, float.MaxValue ),
			new Vec3( float.MinValue, float.MinValue, float.MinValue ) );

		public Bounds( Vec3 minimum, Vec3 maximum ) { Minimum = minimum; Maximum = maximum; }

		public bool IsCleared() { return Minimum.X > Maximum.X; }
		public Vec3 GetSize() { return Maximum - Minimum; }
		public Vec3 GetCenter() { return ( Minimum + Maximum ) * .5f; }

		public void Add( Vec3 point )
		{
			Minimum = new Vec3( Math.Min( Minimum.X, point.X ), Math.Min( Minimum.Y, point.Y ), Math.Min( Minimum.Z, point.Z ) );
			Maximum = new Vec3( Math.Max( Maximum.X, point.X ), Math.Max( Maximum.Y, point.Y ), Math.Max( Maximum.Z, point.Z ) );
		}

		public void Add( ref Bounds bounds )
		{
			Add( bounds.Minimum );
			Add( bounds.Maximum );
		}

		public override string ToString() { return string.Format( "{0} {1}", Minimum, Maximum ); }
	}
}
