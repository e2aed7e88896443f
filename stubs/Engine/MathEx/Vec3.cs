// Stand-in for the engine's Vec3 (Engine.MathEx): the engine is the host program and is not rebuilt.
using System;
using System.Globalization;

namespace Engine.MathEx
{
	public struct Vec3
	{
		public float X, Y, Z;

		public static readonly Vec3 Zero = new Vec3( 0, 0, 0 );

		public Vec3( float x, float y, float z ) { X = x; Y = y; Z = z; }

		public float this[ int index ]
		{
			get { return index == 0 ? X : index == 1 ? Y : index == 2 ? Z : throw new ArgumentOutOfRangeException( "index" ); }
			set
			{
				if( index == 0 ) X = value;
				else if( index == 1 ) Y = value;
				else if( index == 2 ) Z = value;
				else throw new ArgumentOutOfRangeException( "index" );
			}
		}

		public float Length() { return MathFunctions.Sqrt( X * X + Y * Y + Z * Z ); }
		public float LengthSqr() { return X * X + Y * Y + Z * Z; }

		public float Normalize()
		{
			float length = Length();
			if( length != 0 )
			{
				X /= length; Y /= length; Z /= length;
			}
			return length;
		}

		public static Vec3 Normalize( Vec3 v ) { v.Normalize(); return v; }
		public static float Dot( Vec3 a, Vec3 b ) { return a.X * b.X + a.Y * b.Y + a.Z * b.Z; }
		public static Vec3 Cross( Vec3 a, Vec3 b ) { return new Vec3( a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X ); }
		public static Vec3 Add( Vec3 a, Vec3 b ) { return a + b; }
		public static void Add( ref Vec3 a, ref Vec3 b, out Vec3 result ) { result = new Vec3( a.X + b.X, a.Y + b.Y, a.Z + b.Z ); }
		public static void Cross( ref Vec3 a, ref Vec3 b, out Vec3 result ) { result = Cross( a, b ); }
		public Vec2 ToVec2() { return new Vec2( X, Y ); }

		public static Vec3 Parse( string text )
		{
			if( text == null )
				throw new ArgumentNullException( "text" );
			string[] vals = text.Split( new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries );
			if( vals.Length != 3 )
				throw new FormatException( string.Format( "Cannot parse the text \"{0}\" as Vec3: 3 numbers are expected.", text ) );
			return new Vec3( float.Parse( vals[ 0 ], CultureInfo.InvariantCulture ),
				float.Parse( vals[ 1 ], CultureInfo.InvariantCulture ), float.Parse( vals[ 2 ], CultureInfo.InvariantCulture ) );
		}

		public override string ToString() { return string.Format( CultureInfo.InvariantCulture, "{0} {1} {2}", X, Y, Z ); }

		public static Vec3 operator +( Vec3 a, Vec3 b ) { return new Vec3( a.X + b.X, a.Y + b.Y, a.Z + b.Z ); }
		public static Vec3 operator -( Vec3 a, Vec3 b ) { return new Vec3( a.X - b.X, a.Y - b.Y, a.Z - b.Z ); }
		public static Vec3 operator -( Vec3 a ) { return new Vec3( -a.X, -a.Y, -a.Z ); }
		public static Vec3 operator *( Vec3 a, Vec3 b ) { return new Vec3( a.X * b.X, a.Y * b.Y, a.Z * b.Z ); }
		public static Vec3 operator *( Vec3 a, float s ) { return new Vec3( a.X * s, a.Y * s, a.Z * s ); }
		public static Vec3 operator *( float s, Vec3 a ) { return a * s; }
		public static Vec3 operator /( Vec3 a, Vec3 b ) { return new Vec3( a.X / b.X, a.Y / b.Y, a.Z / b.Z ); }
		public static Vec3 operator /( Vec3 a, float s ) { return new Vec3( a.X / s, a.Y / s, a.Z / s ); }
		public static bool operator ==( Vec3 a, Vec3 b ) { return a.X == b.X && a.Y == b.Y && a.Z == b.Z; }
		public static bool operator !=( Vec3 a, Vec3 b ) { return !( a == b ); }
		public override bool Equals( object obj ) { return obj is Vec3 && this == (Vec3)obj; }
		public override int GetHashCode() { return X.GetHashCode() ^ Y.GetHashCode() ^ Z.GetHashCode(); }
	}
}
