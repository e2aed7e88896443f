// Stand-in for the engine's Mat3 (Engine.MathEx): the engine is the host program and is not rebuilt.
// A 3x3 matrix stored by rows, computed for real; Mat3 * v is the column-vector product.
namespace Engine.MathEx
{
	public struct Mat3
	{
		public Vec3 Item0, Item1, Item2;

		public static readonly Mat3 Identity = new Mat3( new Vec3( 1, 0, 0 ), new Vec3( 0, 1, 0 ), new Vec3( 0, 0, 1 ) );

		public Mat3( Vec3 row0, Vec3 row1, Vec3 row2 ) { Item0 = row0; Item1 = row1; Item2 = row2; }

		public Vec3 GetColumn( int index ) { return new Vec3( Item0[ index ], Item1[ index ], Item2[ index ] ); }

		/// <summary>Rotation about the Z axis by the angle (counter-clockwise looking down Z).</summary>
		public static Mat3 FromRotateByZ( Radian angle )
		{
			float c = MathFunctions.Cos( angle ), s = MathFunctions.Sin( angle );
			return new Mat3( new Vec3( c, -s, 0 ), new Vec3( s, c, 0 ), new Vec3( 0, 0, 1 ) );
		}

		/// <summary>Rotation about the Y axis by the angle.</summary>
		public static Mat3 FromRotateByY( Radian angle )
		{
			float c = MathFunctions.Cos( angle ), s = MathFunctions.Sin( angle );
			return new Mat3( new Vec3( c, 0, s ), new Vec3( 0, 1, 0 ), new Vec3( -s, 0, c ) );
		}

		public static Vec3 operator *( Mat3 m, Vec3 v )
		{
			return new Vec3( Vec3.Dot( m.Item0, v ), Vec3.Dot( m.Item1, v ), Vec3.Dot( m.Item2, v ) );
		}

		public static Mat3 operator *( Mat3 a, Mat3 b )
		{
			Vec3 c0 = b.GetColumn( 0 ), c1 = b.GetColumn( 1 ), c2 = b.GetColumn( 2 );
			return new Mat3(
				new Vec3( Vec3.Dot( a.Item0, c0 ), Vec3.Dot( a.Item0, c1 ), Vec3.Dot( a.Item0, c2 ) ),
				new Vec3( Vec3.Dot( a.Item1, c0 ), Vec3.Dot( a.Item1, c1 ), Vec3.Dot( a.Item1, c2 ) ),
				new Vec3( Vec3.Dot( a.Item2, c0 ), Vec3.Dot( a.Item2, c1 ), Vec3.Dot( a.Item2, c2 ) ) );
		}
	}
}
