// Stand-in for the engine's Sphere, Capsule, Ray and Line (Engine.MathEx): the engine is the host
// program and is not rebuilt. Plain values: the physics system passes them on to its driver.
namespace Engine.MathEx
{
	public struct Sphere
	{
		public Vec3 Origin;
		public float Radius;

		public Sphere( Vec3 origin, float radius ) { Origin = origin; Radius = radius; }
	}

	public struct Capsule
	{
		public Vec3 Point1, Point2;
		public float Radius;

		public Capsule( Vec3 point1, Vec3 point2, float radius ) { Point1 = point1; Point2 = point2; Radius = radius; }
	}

	public struct Ray
	{
		public Vec3 Origin, Direction;

		public Ray( Vec3 origin, Vec3 direction ) { Origin = origin; Direction = direction; }
	}

	public struct Line
	{
		public Vec3 Start, End;

		public Line( Vec3 start, Vec3 end ) { Start = start; End = end; }
	}
}
