/*
 * RGBA color stored as four bytes. The float constructors clamp each channel to 0–1 and scale it
 * by 255, while the int constructors cast each value straight to byte. Equality compares all four
 * bytes, and the named colors are static instances built through the float constructor. The hash
 * code turns the bytes back into 0–1 floats and uses the hash of the engine's ColorValue.
 */
using System;
using System.Runtime.InteropServices;
using Engine.MathEx;

namespace Microsoft.Xna.Framework
{
	[StructLayout(LayoutKind.Sequential)]
	public struct Color : IEquatable<Color>
	{
		#region Public Properties

		public static Color Black
		{
			get { return _black; }
		}


		public static Color Blue
		{
			get { return _blue; }
		}


		public static Color Cyan
		{
			get { return _cyan; }
		}


		public static Color Green
		{
			get { return _green; }
		}


		public static Color Magenta
		{
			get { return _magenta; }
		}


		public static Color Red
		{
			get { return _red; }
		}


		public static Color Transparent
		{
			get { return _transparent; }
		}


		public static Color White
		{
			get { return _white; }
		}


		public static Color Yellow
		{
			get { return _yellow; }
		}

		#endregion Public Properties


		#region Public Fields

		public byte R { get; set; }
		public byte G { get; set; }
		public byte B { get; set; }
		public byte A { get; set; }

		#endregion Public Fields


		#region Constructors
		/// <summary>
		/// Alpha defaults to 1.0, which becomes 255 (fully opaque).
		/// </summary>
		public Color( float r, float g, float b )
			: this( r, g, b, 1.0f )
		{
		}

		/// <summary>
		/// Each channel is clamped to [0,1], multiplied by 255 and truncated. So 0.5 gives 127
		/// (127.5 cut down), 1.0 gives 255, and -0.3 or any value below 0 gives 0.
		/// </summary>
		public Color( float r, float g, float b, float a )
			: this()
		{
			R = (byte)( System.Math.Max( 0.0f, System.Math.Min( 1.0f, r ) )
				* 255.0f );
			G = (byte)( System.Math.Max( 0.0f, System.Math.Min( 1.0f, g ) )
				* 255.0f );
			B = (byte)( System.Math.Max( 0.0f, System.Math.Min( 1.0f, b ) )
				* 255.0f );
			A = (byte)( System.Math.Max( 0.0f, System.Math.Min( 1.0f, a ) )
				* 255.0f );
		}

		/// <summary>
		/// Alpha defaults to 255.
		/// </summary>
		public Color( int r, int g, int b )
			: this( r, g, b, 255 )
		{
		}

		/// <summary>
		/// There is no range check: in the default unchecked context, 300 wraps to 44 and -1
		/// becomes 255 instead of being clamped.
		/// </summary>
		public Color( int r, int g, int b, int a )
			: this()
		{
			R = (byte)r;
			G = (byte)g;
			B = (byte)b;
			A = (byte)a;
		}
		#endregion Constructors

		#region Operators
		public static bool operator !=( Color value1, Color value2 )
		{
			return !( value1 == value2 );
		}

		public static bool operator ==( Color value1, Color value2 )
		{
			return value1.Equals( value2 );
		}
		#endregion Operators


		#region Public Methods

		public override bool Equals( object obj )
		{
			// Any object that is not a boxed Color, null included, is unequal.
			return ( obj is Color ) ? this == (Color)obj : false;
		}


		public bool Equals( Color other )
		{
			return ( R == other.R && G == other.G && B == other.B && A == other.A );
		}


		public override int GetHashCode()
		{
			return new ColorValue( R / 255.0f, G / 255.0f, B / 255.0f, A / 255.0f ).GetHashCode();
		}

		#endregion Methods

		#region Private Fields

		/// <summary>
		/// Each named color goes through the float constructor, so 1.0 maps to 255 and 0.0 to 0.
		/// </summary>
		private static readonly Color _black = new Color( 0.0f, 0.0f, 0.0f, 1.0f );
		private static readonly Color _blue = new Color( 0.0f, 0.0f, 1.0f, 1.0f );
		private static readonly Color _cyan = new Color( 0.0f, 1.0f, 1.0f, 1.0f );
		private static readonly Color _green = new Color( 0.0f, 1.0f, 0.0f, 1.0f );
		private static readonly Color _magenta = new Color( 1.0f, 0.0f, 1.0f, 1.0f );
		private static readonly Color _red = new Color( 1f, 0.0f, 0.0f, 1f );
		private static readonly Color _transparent = new Color( 0.0f, 0.0f, 0.0f, 0.0f );
		private static readonly Color _white = new Color( 1.0f, 1.0f, 1.0f, 1.0f );
		private static readonly Color _yellow = new Color( 1.0f, 1.0f, 0.0f, 1.0f );

		#endregion Private Fields
	}
}
