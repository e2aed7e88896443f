using System;

namespace Microsoft.Xna.Framework
{
	public static class MathHelper
	{
		const float Pi = (float)Math.PI;
		const float TwoPi = (float)( Math.PI * 2 );

		public static float ToRadians( float degrees ) { return (float)( degrees * Math.PI / 180 ); }
		public static float ToDegrees( float radians ) { return (float)( radians * 180 / Math.PI ); }

		/// <summary>Brings the angle into -Pi..Pi; for example 3/2 Pi gives -1/2 Pi.</summary>
		public static float WrapAngle( float angle )
		{
			// IEEERemainder already lands in -Pi..Pi; the checks turn -Pi into Pi and catch float
			// rounding past either end.
			angle = (float)Math.IEEERemainder( angle, Math.PI * 2 );
			if( angle <= -Pi )
				angle += TwoPi;
			else if( angle > Pi )
				angle -= TwoPi;
			return angle;
		}

		/// <summary>
		/// When min exceeds max, max wins.
		/// </summary>
		public static float Clamp( float value, float min, float max ) { return Math.Min( Math.Max( value, min ), max ); }
	}
}
