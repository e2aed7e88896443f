// Stand-in for the engine's Rect (Engine.MathEx): the engine is the host program and is not rebuilt.
namespace Engine.MathEx
{
	public struct Rect
	{
		public float Left, Top, Right, Bottom;

		public Rect( float left, float top, float right, float bottom )
		{
			Left = left; Top = top; Right = right; Bottom = bottom;
		}

		public static Rect operator /( Rect r, Vec2 v ) { return new Rect( r.Left / v.X, r.Top / v.Y, r.Right / v.X, r.Bottom / v.Y ); }
	}
}
