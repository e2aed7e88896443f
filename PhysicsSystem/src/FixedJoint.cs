/*
 * Base for fixed joints that lock two bodies together. It reports the joint position as the
 * midpoint of the two bodies, or Body1's position once the joint is broken, and reports itself as
 * stable.
 */
using Engine.MathEx;

namespace Engine.PhysicsSystem
{
	/// <summary>
	/// Defines a fixed joint.
	/// </summary>
	public abstract class FixedJoint : Joint
	{
		protected FixedJoint( Body body1, Body body2 )
			: base( Type.Fixed, body1, body2 )
		{
		}

		public override Vec3 GetPosition()
		{
			if( Broken )
				return Body1.Position;
			return ( Body1.Position + Body2.Position ) * .5f;
		}

		public override string ToString()
		{
			string str = Utils.ToolsLocalization.Translate( "PhysicsSystem", "Fixed joint" );
			if( !string.IsNullOrEmpty( Name ) )
				str += ": " + Name;
			return str;
		}

		public override bool IsStability()
		{
			return true;
		}
	}
}
