// Stand-in for the engine's Plane (Engine.MathEx): the engine is the host program and is not rebuilt.
// The points p with Dot( Normal, p ) + D = 0, computed for real.
namespace Engine.MathEx
{
	public struct Plane
	{
		public Vec3 Normal;
		public float D;

		public Plane( Vec3 normal, float d ) { Normal = normal; D = d; }

		/// <summary>The plane through three points, its normal following their winding.</summary>
		public static Plane FromPoints( Vec3 point0, Vec3 point1, Vec3 point2 )
		{
			Vec3 normal = Vec3.Normalize( Vec3.Cross( point1 - point0, point2 - point0 ) );
			return new Plane( normal, -Vec3.Dot( normal, point0 ) );
		}

		/// <summary>Signed distance, positive on the side the normal points to.</summary>
		public float GetDistance( Vec3 point ) { return Vec3.Dot( Normal, point ) + D; }
	}
}
