// Stand-in for the engine's MathFunctions (Engine.MathEx): the engine is the host program and is not rebuilt.
using System;

namespace Engine.MathEx
{
	public static class MathFunctions
	{
		public const float PI = (float)Math.PI;
		public const float Epsilon = 1e-6f;

		public static float Sin( float v ) { return (float)Math.Sin( v ); }
		public static float Cos( float v ) { return (float)Math.Cos( v ); }
		public static float Tan( float v ) { return (float)Math.Tan( v ); }
		public static float ASin( float v ) { return (float)Math.Asin( Clamp( v, -1, 1 ) ); }
		public static float ACos( float v ) { return (float)Math.Acos( Clamp( v, -1, 1 ) ); }
		public static float ATan( float y, float x ) { return (float)Math.Atan2( y, x ); }
		public static float Sqrt( float v ) { return (float)Math.Sqrt( v ); }
		public static float Pow( float x, float y ) { return (float)Math.Pow( x, y ); }
		public static float Abs( float v ) { return Math.Abs( v ); }
		public static float DegToRad( float v ) { return v * ( PI / 180.0f ); }
		public static float RadToDeg( float v ) { return v * ( 180.0f / PI ); }
		public static float Clamp( float v, float min, float max ) { return v < min ? min : ( v > max ? max : v ); }
		public static int Clamp( int v, int min, int max ) { return v < min ? min : ( v > max ? max : v ); }
		public static float Saturate( float v ) { return Clamp( v, 0, 1 ); }
		public static void Clamp( ref float v, float min, float max ) { v = Clamp( v, min, max ); }
		public static void Saturate( ref float v ) { v = Clamp( v, 0, 1 ); }
		public static bool IsPowerOf2( int v ) { return v > 0 && ( v & ( v - 1 ) ) == 0; }
	}
}
