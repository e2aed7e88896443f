using System;
using System.Globalization;

namespace Microsoft.Xna.Framework
{
	public struct Rectangle : IEquatable<Rectangle>
	{
		public int X;
		public int Y;
		public int Width;
		public int Height;

		/// <summary>
		/// All four fields zero.
		/// </summary>
		public static readonly Rectangle Empty = new Rectangle();

		public Rectangle( int x, int y, int width, int height ) { X = x; Y = y; Width = width; Height = height; }

		public static bool operator ==( Rectangle a, Rectangle b )
		{
			return a.X == b.X && a.Y == b.Y && a.Width == b.Width && a.Height == b.Height;
		}
		public static bool operator !=( Rectangle a, Rectangle b ) { return !( a == b ); }

		public bool Equals( Rectangle other ) { return this == other; }
		public override bool Equals( object obj ) { return obj is Rectangle && this == (Rectangle)obj; }
		/// <summary>
		/// The shifted fields overlap once values pass 8 bits, so this only spreads hashes; equal
		/// rectangles still hash equally.
		/// </summary>
		public override int GetHashCode() { return X ^ ( Y << 8 ) ^ ( Width << 16 ) ^ ( Height << 24 ); }
		public override string ToString()
		{
			// Doubled braces print literally, e.g. "{X:1 Y:2 Width:3 Height:4}"; numbers follow
			// the current culture.
			return string.Format( CultureInfo.CurrentCulture, "{{X:{0} Y:{1} Width:{2} Height:{3}}}", X, Y, Width, Height );
		}
	}
}
