using System;

namespace Engine.PhysicsSystem
{
	/// <summary>
	/// Flags describing how the Shape pair reacts to collision.
	/// </summary>
	[Flags]
	public enum ShapePairFlags 
	{
		///<summary>The Shape and Body pair will still generate collision events, but won't produce a response.
		///	<para>Useful for trigger like behaviour, being reported if two shapes touch, but not moving in response.
		///	</para>
		///</summary>
		DisableContacts = 1 << 0 
	} ;
}
