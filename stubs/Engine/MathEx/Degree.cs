// Stand-in for the engine's Degree and Radian (Engine.MathEx): the engine is the host program and is
// not rebuilt. Angles that convert to and from float both ways, so their arithmetic and comparisons
// are those of float.
using System.Globalization;

namespace Engine.MathEx
{
	public struct Degree
	{
		float value;

		public Degree( float value ) { this.value = value; }

		public Radian InRadians() { return new Radian( MathFunctions.DegToRad( value ) ); }

		public static implicit operator float( Degree d ) { return d.value; }
		public static implicit operator Degree( float v ) { return new Degree( v ); }

		public static Degree Parse( string text ) { return new Degree( float.Parse( text, CultureInfo.InvariantCulture ) ); }
		public override string ToString() { return value.ToString( CultureInfo.InvariantCulture ); }
	}

	public struct Radian
	{
		float value;

		public static readonly Radian Zero = new Radian( 0 );

		public Radian( float value ) { this.value = value; }

		public Degree InDegrees() { return new Degree( MathFunctions.RadToDeg( value ) ); }

		public static implicit operator float( Radian r ) { return r.value; }
		public static implicit operator Radian( float v ) { return new Radian( v ); }

		public override string ToString() { return value.ToString( CultureInfo.InvariantCulture ); }
	}
}
