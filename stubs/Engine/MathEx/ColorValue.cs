// Stand-in for the engine's ColorValue (Engine.MathEx): the engine is the host program and is not rebuilt.
// Red, green, blue and alpha as floats, computed for real.
using System;
using System.Globalization;

namespace Engine.MathEx
{
	public struct ColorValue
	{
		public float Red, Green, Blue, Alpha;

		public ColorValue( float red, float green, float blue ) : this( red, green, blue, 1 ) { }
		public ColorValue( float red, float green, float blue, float alpha )
		{
			Red = red; Green = green; Blue = blue; Alpha = alpha;
		}

		public float this[ int index ]
		{
			get
			{
				switch( index )
				{
				case 0: return Red;
				case 1: return Green;
				case 2: return Blue;
				case 3: return Alpha;
				default: throw new ArgumentOutOfRangeException( "index" );
				}
			}
			set
			{
				switch( index )
				{
				case 0: Red = value; break;
				case 1: Green = value; break;
				case 2: Blue = value; break;
				case 3: Alpha = value; break;
				default: throw new ArgumentOutOfRangeException( "index" );
				}
			}
		}

		/// <summary>Three numbers (alpha 1) or four, separated by spaces.</summary>
		public static ColorValue Parse( string text )
		{
			if( text == null )
				throw new ArgumentNullException( "text" );
			string[] vals = text.Split( new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries );
			if( vals.Length != 3 && vals.Length != 4 )
				throw new FormatException( string.Format( "Cannot parse the text \"{0}\" as ColorValue: 3 or 4 numbers are expected.", text ) );
			ColorValue result = new ColorValue( 0, 0, 0, 1 );
			for( int n = 0; n < vals.Length; n++ )
				result[ n ] = float.Parse( vals[ n ], CultureInfo.InvariantCulture );
			return result;
		}

		public override string ToString()
		{
			return string.Format( CultureInfo.InvariantCulture, "{0} {1} {2} {3}", Red, Green, Blue, Alpha );
		}

		public static ColorValue operator +( ColorValue a, ColorValue b ) { return new ColorValue( a.Red + b.Red, a.Green + b.Green, a.Blue + b.Blue, a.Alpha + b.Alpha ); }
		public static ColorValue operator -( ColorValue a, ColorValue b ) { return new ColorValue( a.Red - b.Red, a.Green - b.Green, a.Blue - b.Blue, a.Alpha - b.Alpha ); }
		public static ColorValue operator *( ColorValue a, ColorValue b ) { return new ColorValue( a.Red * b.Red, a.Green * b.Green, a.Blue * b.Blue, a.Alpha * b.Alpha ); }
		public static ColorValue operator *( ColorValue a, float s ) { return new ColorValue( a.Red * s, a.Green * s, a.Blue * s, a.Alpha * s ); }
		public static ColorValue operator *( float s, ColorValue a ) { return a * s; }
		public static ColorValue operator /( ColorValue a, float s ) { return a * ( 1.0f / s ); }
		public static bool operator ==( ColorValue a, ColorValue b ) { return a.Red == b.Red && a.Green == b.Green && a.Blue == b.Blue && a.Alpha == b.Alpha; }
		public static bool operator !=( ColorValue a, ColorValue b ) { return !( a == b ); }
		public override bool Equals( object obj ) { return obj is ColorValue && this == (ColorValue)obj; }
		public override int GetHashCode() { return Red.GetHashCode() ^ Green.GetHashCode() ^ Blue.GetHashCode() ^ Alpha.GetHashCode(); }
	}

	/// <summary>Stand-in for the engine's ColorValueRange: two colours written "min; max".</summary>
	public struct ColorValueRange
	{
		public ColorValue Minimum, Maximum;

		public ColorValueRange( ColorValue minimum, ColorValue maximum )
		{
			Minimum = minimum; Maximum = maximum;
		}

		public static ColorValueRange Parse( string text )
		{
			if( text == null )
				throw new ArgumentNullException( "text" );
			string[] vals = text.Split( ';' );
			if( vals.Length != 2 )
				throw new FormatException( string.Format( "Cannot parse the text \"{0}\" as ColorValueRange: \"min; max\" is expected.", text ) );
			return new ColorValueRange( ColorValue.Parse( vals[ 0 ] ), ColorValue.Parse( vals[ 1 ] ) );
		}

		public override string ToString()
		{
			return Minimum.ToString() + "; " + Maximum.ToString();
		}
	}
}
