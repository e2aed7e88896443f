using Engine.MathEx;

namespace Engine.PhysicsSystem
{
	/// <summary>
	/// Where a ray cast of a physical scene hit a shape.
	/// </summary>
	public class RayCastResult
	{
		public Shape Shape;
		public Vec3 Position;
		public Vec3 Normal;
		public float Distance;
	}
}
