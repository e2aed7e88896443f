using System;
using System.Globalization;

namespace Microsoft.Xna.Framework
{
	public struct Vector2 : IEquatable<Vector2>
	{
		public float X;
		public float Y;

		public static readonly Vector2 Zero = new Vector2( 0, 0 );
		public static readonly Vector2 One = new Vector2( 1, 1 );
		public static readonly Vector2 UnitX = new Vector2( 1, 0 );
		public static readonly Vector2 UnitY = new Vector2( 0, 1 );

		public Vector2( float value ) { X = value; Y = value; }
		public Vector2( float x, float y ) { X = x; Y = y; }

		public float Length() { return (float)Math.Sqrt( X * X + Y * Y ); }
		public float LengthSquared() { return X * X + Y * Y; }

		/// <summary>Scales this vector in place to length 1.</summary>
		public void Normalize() { this = Normalize( this ); }

		public static Vector2 Normalize( Vector2 value ) { return value / value.Length(); }

		/// <summary>Applies the matrix to the point (row vector times matrix, so M41 and M42 translate).</summary>
		public static Vector2 Transform( Vector2 position, Matrix matrix )
		{
			// z is taken as 0 and there is no divide by w, so the third row and the fourth column
			// are unused. Example: CreateTranslation(5, 0, 0) moves (1, 2) to (6, 2).
			return new Vector2( position.X * matrix.M11 + position.Y * matrix.M21 + matrix.M41,
				position.X * matrix.M12 + position.Y * matrix.M22 + matrix.M42 );
		}

		public static Vector2 Min( Vector2 a, Vector2 b ) { return new Vector2( Math.Min( a.X, b.X ), Math.Min( a.Y, b.Y ) ); }
		public static Vector2 Max( Vector2 a, Vector2 b ) { return new Vector2( Math.Max( a.X, b.X ), Math.Max( a.Y, b.Y ) ); }
		/// <summary>
		/// A component whose min exceeds max takes max.
		/// </summary>
		public static Vector2 Clamp( Vector2 value, Vector2 min, Vector2 max ) { return Min( Max( value, min ), max ); }
		public static float Distance( Vector2 a, Vector2 b ) { return ( a - b ).Length(); }

		/// <summary>Mirrors vector about the plane whose normal is normal (normal of length 1).</summary>
		public static Vector2 Reflect( Vector2 vector, Vector2 normal )
		{
			// Example: (1, -1) with normal (0, 1) gives (1, 1).
			return vector - 2 * ( vector.X * normal.X + vector.Y * normal.Y ) * normal;
		}

		public static Vector2 operator +( Vector2 a, Vector2 b ) { return new Vector2( a.X + b.X, a.Y + b.Y ); }
		public static Vector2 operator -( Vector2 a, Vector2 b ) { return new Vector2( a.X - b.X, a.Y - b.Y ); }
		public static Vector2 operator -( Vector2 a ) { return new Vector2( -a.X, -a.Y ); }
		/// <summary>
		/// Component-wise product, not the dot product.
		/// </summary>
		public static Vector2 operator *( Vector2 a, Vector2 b ) { return new Vector2( a.X * b.X, a.Y * b.Y ); }
		public static Vector2 operator *( Vector2 a, float s ) { return new Vector2( a.X * s, a.Y * s ); }
		public static Vector2 operator *( float s, Vector2 a ) { return new Vector2( a.X * s, a.Y * s ); }
		public static Vector2 operator /( Vector2 a, Vector2 b ) { return new Vector2( a.X / b.X, a.Y / b.Y ); }
		public static Vector2 operator /( Vector2 a, float s ) { return new Vector2( a.X / s, a.Y / s ); }
		/// <summary>
		/// Exact float comparison; NaN never equals itself.
		/// </summary>
		public static bool operator ==( Vector2 a, Vector2 b ) { return a.X == b.X && a.Y == b.Y; }
		public static bool operator !=( Vector2 a, Vector2 b ) { return !( a == b ); }

		public bool Equals( Vector2 other ) { return this == other; }
		public override bool Equals( object obj ) { return obj is Vector2 && this == (Vector2)obj; }
		public override int GetHashCode() { return X.GetHashCode() ^ ( Y.GetHashCode() << 7 ); }
		public override string ToString() { return string.Format( CultureInfo.CurrentCulture, "{{X:{0} Y:{1}}}", X, Y ); }
	}
}
