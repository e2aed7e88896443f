using System;
using System.Globalization;

namespace Microsoft.Xna.Framework
{
	public struct Vector3 : IEquatable<Vector3>
	{
		public float X;
		public float Y;
		public float Z;

		public static readonly Vector3 Zero = new Vector3( 0, 0, 0 );
		public static readonly Vector3 Up = new Vector3( 0, 1, 0 );

		public Vector3( float x, float y, float z ) { X = x; Y = y; Z = z; }
		public Vector3( Vector2 value, float z ) { X = value.X; Y = value.Y; Z = z; }

		public float Length() { return (float)Math.Sqrt( Dot( this, this ) ); }

		public static float Dot( Vector3 a, Vector3 b ) { return a.X * b.X + a.Y * b.Y + a.Z * b.Z; }
		/// <summary>
		/// Right-handed: Cross(UnitX, UnitY) is (0, 0, 1).
		/// </summary>
		public static Vector3 Cross( Vector3 a, Vector3 b )
		{
			return new Vector3( a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X );
		}
		/// <summary>
		/// A zero vector becomes NaN in every component.
		/// </summary>
		public static Vector3 Normalize( Vector3 value ) { return value / value.Length(); }

		public static Vector3 operator +( Vector3 a, Vector3 b ) { return new Vector3( a.X + b.X, a.Y + b.Y, a.Z + b.Z ); }
		public static Vector3 operator -( Vector3 a, Vector3 b ) { return new Vector3( a.X - b.X, a.Y - b.Y, a.Z - b.Z ); }
		public static Vector3 operator -( Vector3 a ) { return new Vector3( -a.X, -a.Y, -a.Z ); }
		/// <summary>
		/// Component-wise product; use Dot for the scalar product.
		/// </summary>
		public static Vector3 operator *( Vector3 a, Vector3 b ) { return new Vector3( a.X * b.X, a.Y * b.Y, a.Z * b.Z ); }
		public static Vector3 operator *( Vector3 a, float s ) { return new Vector3( a.X * s, a.Y * s, a.Z * s ); }
		public static Vector3 operator *( float s, Vector3 a ) { return a * s; }
		public static Vector3 operator /( Vector3 a, Vector3 b ) { return new Vector3( a.X / b.X, a.Y / b.Y, a.Z / b.Z ); }
		public static Vector3 operator /( Vector3 a, float s ) { return new Vector3( a.X / s, a.Y / s, a.Z / s ); }
		public static bool operator ==( Vector3 a, Vector3 b ) { return a.X == b.X && a.Y == b.Y && a.Z == b.Z; }
		public static bool operator !=( Vector3 a, Vector3 b ) { return !( a == b ); }

		public bool Equals( Vector3 other ) { return this == other; }
		public override bool Equals( object obj ) { return obj is Vector3 && this == (Vector3)obj; }
		public override int GetHashCode() { return X.GetHashCode() ^ ( Y.GetHashCode() << 7 ) ^ ( Z.GetHashCode() << 14 ); }
		public override string ToString() { return string.Format( CultureInfo.CurrentCulture, "{{X:{0} Y:{1} Z:{2}}}", X, Y, Z ); }
	}

	/// <summary>
	/// Holds four floats only, with no arithmetic or equality of its own.
	/// </summary>
	public struct Vector4
	{
		public float X;
		public float Y;
		public float Z;
		public float W;

		public Vector4( float x, float y, float z, float w ) { X = x; Y = y; Z = z; W = w; }
	}
}
