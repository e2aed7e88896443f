using System;

namespace Microsoft.Xna.Framework
{
	public struct Quaternion : IEquatable<Quaternion>
	{
		public float X;
		public float Y;
		public float Z;
		public float W;

		public static readonly Quaternion Identity = new Quaternion( 0, 0, 0, 1 );

		public Quaternion( float x, float y, float z, float w ) { X = x; Y = y; Z = z; W = w; }

		/// <summary>The rotation of a matrix whose upper 3x3 part is a pure rotation.</summary>
		public static Quaternion CreateFromRotationMatrix( Matrix m )
		{
			// Takes the branch whose square root is largest, keeping s away from zero for the
			// divisions. Example: the identity has trace 3, so s = 4 and W = 1.
			float trace = m.M11 + m.M22 + m.M33;
			if( trace > 0 )
			{
				float s = (float)Math.Sqrt( trace + 1 ) * 2;
				return new Quaternion( ( m.M23 - m.M32 ) / s, ( m.M31 - m.M13 ) / s, ( m.M12 - m.M21 ) / s, s / 4 );
			}
			if( m.M11 >= m.M22 && m.M11 >= m.M33 )
			{
				float s = (float)Math.Sqrt( 1 + m.M11 - m.M22 - m.M33 ) * 2;
				return new Quaternion( s / 4, ( m.M12 + m.M21 ) / s, ( m.M13 + m.M31 ) / s, ( m.M23 - m.M32 ) / s );
			}
			if( m.M22 > m.M33 )
			{
				float s = (float)Math.Sqrt( 1 + m.M22 - m.M11 - m.M33 ) * 2;
				return new Quaternion( ( m.M21 + m.M12 ) / s, s / 4, ( m.M32 + m.M23 ) / s, ( m.M31 - m.M13 ) / s );
			}
			float s3 = (float)Math.Sqrt( 1 + m.M33 - m.M11 - m.M22 ) * 2;
			return new Quaternion( ( m.M31 + m.M13 ) / s3, ( m.M32 + m.M23 ) / s3, s3 / 4, ( m.M12 - m.M21 ) / s3 );
		}

		/// <summary>
		/// Exact comparison; q and -q are the same rotation but compare unequal.
		/// </summary>
		public static bool operator ==( Quaternion a, Quaternion b ) { return a.X == b.X && a.Y == b.Y && a.Z == b.Z && a.W == b.W; }
		public static bool operator !=( Quaternion a, Quaternion b ) { return !( a == b ); }

		public bool Equals( Quaternion other ) { return this == other; }
		public override bool Equals( object obj ) { return obj is Quaternion && this == (Quaternion)obj; }
		public override int GetHashCode() { return X.GetHashCode() ^ Y.GetHashCode() ^ Z.GetHashCode() ^ W.GetHashCode(); }
	}
}
