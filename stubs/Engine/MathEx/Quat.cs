// Stand-in for the engine's Quat (Engine.MathEx): the engine is the host program and is not rebuilt.
// A rotation quaternion (X, Y, Z vector part, W scalar part), computed for real.
using System;
using System.Globalization;

namespace Engine.MathEx
{
	public struct Quat
	{
		public float X, Y, Z, W;

		public static readonly Quat Identity = new Quat( 0, 0, 0, 1 );

		public Quat( float x, float y, float z, float w ) { X = x; Y = y; Z = z; W = w; }
		public Quat( Vec3 v, float w ) { X = v.X; Y = v.Y; Z = v.Z; W = w; }

		public float this[ int index ]
		{
			get { return index == 0 ? X : index == 1 ? Y : index == 2 ? Z : index == 3 ? W : throw new ArgumentOutOfRangeException( "index" ); }
			set
			{
				if( index == 0 ) X = value;
				else if( index == 1 ) Y = value;
				else if( index == 2 ) Z = value;
				else if( index == 3 ) W = value;
				else throw new ArgumentOutOfRangeException( "index" );
			}
		}

		public float Length() { return MathFunctions.Sqrt( X * X + Y * Y + Z * Z + W * W ); }

		public void Normalize()
		{
			float length = Length();
			if( length != 0 )
			{
				X /= length; Y /= length; Z /= length; W /= length;
			}
		}

		public Quat GetNormalize() { Quat q = this; q.Normalize(); return q; }
		public Quat GetInverse() { return new Quat( -X, -Y, -Z, W ); }

		public static Quat Multiply( Quat a, Quat b )
		{
			return new Quat(
				a.W * b.X + a.X * b.W + a.Y * b.Z - a.Z * b.Y,
				a.W * b.Y - a.X * b.Z + a.Y * b.W + a.Z * b.X,
				a.W * b.Z + a.X * b.Y - a.Y * b.X + a.Z * b.W,
				a.W * b.W - a.X * b.X - a.Y * b.Y - a.Z * b.Z );
		}

		public static Quat operator *( Quat a, Quat b ) { return Multiply( a, b ); }
		public static void Multiply( ref Quat a, ref Quat b, out Quat result ) { result = Multiply( a, b ); }
		public static void Multiply( ref Quat q, ref Vec3 v, out Vec3 result ) { result = q * v; }
		public static void Multiply( ref Vec3 v, ref Quat q, out Vec3 result ) { result = q * v; }

		/// <summary>The rotation matrix of a unit quaternion: ToMat3() * v equals this * v.</summary>
		public Mat3 ToMat3()
		{
			float xx = X * X, yy = Y * Y, zz = Z * Z, xy = X * Y, xz = X * Z, yz = Y * Z, wx = W * X, wy = W * Y, wz = W * Z;
			return new Mat3(
				new Vec3( 1 - 2 * ( yy + zz ), 2 * ( xy - wz ), 2 * ( xz + wy ) ),
				new Vec3( 2 * ( xy + wz ), 1 - 2 * ( xx + zz ), 2 * ( yz - wx ) ),
				new Vec3( 2 * ( xz - wy ), 2 * ( yz + wx ), 1 - 2 * ( xx + yy ) ) );
		}

		public void ToMat3( out Mat3 result ) { result = ToMat3(); }

		/// <summary>Rotates the vector by the quaternion.</summary>
		public static Vec3 operator *( Quat q, Vec3 v )
		{
			Vec3 u = new Vec3( q.X, q.Y, q.Z );
			Vec3 t = 2.0f * Vec3.Cross( u, v );
			return v + q.W * t + Vec3.Cross( u, t );
		}

		public static Vec3 operator *( Vec3 v, Quat q ) { return q * v; }
		public static bool operator ==( Quat a, Quat b ) { return a.X == b.X && a.Y == b.Y && a.Z == b.Z && a.W == b.W; }
		public static bool operator !=( Quat a, Quat b ) { return !( a == b ); }
		public override bool Equals( object obj ) { return obj is Quat && this == (Quat)obj; }
		public override int GetHashCode() { return X.GetHashCode() ^ Y.GetHashCode() ^ Z.GetHashCode() ^ W.GetHashCode(); }

		public static Quat Slerp( Quat from, Quat to, float t )
		{
			float cos = from.X * to.X + from.Y * to.Y + from.Z * to.Z + from.W * to.W;
			if( cos < 0 )
			{
				cos = -cos;
				to = new Quat( -to.X, -to.Y, -to.Z, -to.W );
			}
			float k0, k1;
			if( 1 - cos > 1e-6f )
			{
				float angle = (float)Math.Acos( cos );
				float sin = (float)Math.Sin( angle );
				k0 = (float)Math.Sin( ( 1 - t ) * angle ) / sin;
				k1 = (float)Math.Sin( t * angle ) / sin;
			}
			else
			{
				k0 = 1 - t;
				k1 = t;
			}
			return new Quat( k0 * from.X + k1 * to.X, k0 * from.Y + k1 * to.Y, k0 * from.Z + k1 * to.Z, k0 * from.W + k1 * to.W );
		}

		/// <summary>Roll (about X), pitch (about Y) and yaw (about Z) in degrees; see Angles.ToQuat.</summary>
		public Angles ToAngles()
		{
			float roll = (float)Math.Atan2( 2 * ( W * X + Y * Z ), 1 - 2 * ( X * X + Y * Y ) );
			float pitch = MathFunctions.ASin( 2 * ( W * Y - Z * X ) );
			float yaw = (float)Math.Atan2( 2 * ( W * Z + X * Y ), 1 - 2 * ( Y * Y + Z * Z ) );
			return new Angles( MathFunctions.RadToDeg( roll ), MathFunctions.RadToDeg( pitch ), MathFunctions.RadToDeg( yaw ) );
		}

		public static Quat Parse( string text )
		{
			if( text == null )
				throw new ArgumentNullException( "text" );
			string[] vals = text.Split( new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries );
			if( vals.Length != 4 )
				throw new FormatException( string.Format( "Cannot parse the text \"{0}\" as Quat: 4 numbers are expected.", text ) );
			Quat result = new Quat();
			for( int n = 0; n < 4; n++ )
				result[ n ] = float.Parse( vals[ n ], CultureInfo.InvariantCulture );
			return result;
		}

		public override string ToString() { return string.Format( CultureInfo.InvariantCulture, "{0} {1} {2} {3}", X, Y, Z, W ); }
	}
}
