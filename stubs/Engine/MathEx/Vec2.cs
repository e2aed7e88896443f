// Stand-in for the engine's Vec2 and Vec2I (Engine.MathEx): the engine is the host program and is not rebuilt.
using System;
using System.Globalization;

namespace Engine.MathEx
{
	public struct Vec2
	{
		public float X, Y;

		public static readonly Vec2 Zero = new Vec2( 0, 0 );
		public static readonly Vec2 XAxis = new Vec2( 1, 0 );
		public static readonly Vec2 YAxis = new Vec2( 0, 1 );

		public Vec2( float x, float y ) { X = x; Y = y; }

		public float Length() { return MathFunctions.Sqrt( X * X + Y * Y ); }
		public float LengthSqr() { return X * X + Y * Y; }

		public static Vec2 operator +( Vec2 a, Vec2 b ) { return new Vec2( a.X + b.X, a.Y + b.Y ); }
		public static Vec2 operator -( Vec2 a, Vec2 b ) { return new Vec2( a.X - b.X, a.Y - b.Y ); }
		public static Vec2 operator *( Vec2 a, Vec2 b ) { return new Vec2( a.X * b.X, a.Y * b.Y ); }
		public static Vec2 operator *( Vec2 a, float s ) { return new Vec2( a.X * s, a.Y * s ); }
		public static Vec2 operator *( float s, Vec2 a ) { return new Vec2( a.X * s, a.Y * s ); }
		public static Vec2 operator /( Vec2 a, Vec2 b ) { return new Vec2( a.X / b.X, a.Y / b.Y ); }
		public static Vec2 operator /( Vec2 a, float s ) { return new Vec2( a.X / s, a.Y / s ); }
		public static bool operator ==( Vec2 a, Vec2 b ) { return a.X == b.X && a.Y == b.Y; }
		public static bool operator !=( Vec2 a, Vec2 b ) { return !( a == b ); }
		public override bool Equals( object obj ) { return obj is Vec2 && this == (Vec2)obj; }
		public override int GetHashCode() { return X.GetHashCode() ^ Y.GetHashCode(); }
		public override string ToString() { return string.Format( CultureInfo.InvariantCulture, "{0} {1}", X, Y ); }
	}

	public struct Vec2I
	{
		public int X, Y;

		public static readonly Vec2I Zero = new Vec2I( 0, 0 );
		public static readonly Vec2I One = new Vec2I( 1, 1 );

		public Vec2I( int x, int y ) { X = x; Y = y; }

		/// <summary>Clamps this value in place.</summary>
		public void Clamp( Vec2I min, Vec2I max )
		{
			X = MathFunctions.Clamp( X, min.X, max.X );
			Y = MathFunctions.Clamp( Y, min.Y, max.Y );
		}

		public Vec2 ToVec2() { return new Vec2( X, Y ); }

		public static Vec2I operator +( Vec2I a, Vec2I b ) { return new Vec2I( a.X + b.X, a.Y + b.Y ); }
		public static Vec2I operator -( Vec2I a, Vec2I b ) { return new Vec2I( a.X - b.X, a.Y - b.Y ); }
		public static bool operator ==( Vec2I a, Vec2I b ) { return a.X == b.X && a.Y == b.Y; }
		public static bool operator !=( Vec2I a, Vec2I b ) { return !( a == b ); }
		public override bool Equals( object obj ) { return obj is Vec2I && this == (Vec2I)obj; }
		public override int GetHashCode() { return X ^ ( Y << 16 ); }
		public override string ToString() { return string.Format( "{0} {1}", X, Y ); }
	}
}
