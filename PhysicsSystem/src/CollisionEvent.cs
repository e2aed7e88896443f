using Engine.MathEx;
using Engine.EntitySystem;

namespace Engine.PhysicsSystem
{
	/// <summary>
	/// Represent contact point information.
	/// </summary>
	[LogicSystemBrowsable( true )]
	public struct CollisionEvent
	{
		/// <summary>
		/// The shapes are internal fields, writable inside the assembly. Position, normal and depth
		/// are set only by the constructor.
		/// </summary>
		internal Shape thisShape;
		internal Shape otherShape;
		Vec3 position;
		Vec3 normal;
		float depth;

		/// <summary>
		/// Position and normal are passed by ref and then stored into the struct's own fields.
		/// </summary>
		internal CollisionEvent( Shape thisShape, Shape otherShape, ref Vec3 position, ref Vec3 normal, float depth )
		{
			this.thisShape = thisShape;
			this.otherShape = otherShape;
			this.position = position;
			this.normal = normal;
			this.depth = depth;
		}

		/// <summary>
		/// Gets the shape of collision from this scene object.
		/// </summary>
		public Shape ThisShape
		{
			get { return thisShape; }
		}

		/// <summary>
		/// Gets the shape of collision from another scene object.
		/// </summary>
		public Shape OtherShape
		{
			get { return otherShape; }
		}

		/// <summary>
		/// Gets the position of collision.
		/// </summary>
		public Vec3 Position
		{
			get { return position; }
		}

		/// <summary>
		/// Gets the normal for solving collision.
		/// </summary>
		public Vec3 Normal
		{
			get { return normal; }
		}

		/// <summary>
		/// Gets the depth of the intersection.
		/// </summary>
		public float Depth
		{
			get { return depth; }
		}
	}
}
