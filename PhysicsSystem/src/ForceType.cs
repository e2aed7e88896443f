using Engine.MathEx;
using Engine.Utils;

namespace Engine.PhysicsSystem
{
	/// <summary>
	/// Describes how force is applied to a rigid dynamic body.
	/// </summary>
	public enum ForceType
	{
		///<summary>
		///	Force is parallel to the object's local space.<para>Usage: airplane force, weapon force.</para>
		///</summary>
		Local,
		///<summary>
		///	'the force is parallel to the global space'.<para>Usage: wind force, gravity force.</para><para>Examples: wind, gravity</para>
		///</summary>
		Global,
		///<summary>
		///	does not move the object around - its only results in spin. 'the force is applied in the object's local space'
		///</summary>
		LocalTorque,
		///<summary>
		///	does not move the object around - its only results in spin. 'the force is applied in the globalspace'
		///</summary>
		GlobalTorque,
		///<summary>
		///	'the force is applied in the localspace, at the localposition'
		///</summary>
		LocalAtLocalPos,
		///<summary>
		///	'the force is applied in the localspace, at the globalposition'
		///</summary>
		LocalAtGlobalPos,
		///<summary>
		///	the force is applied in the global space, at the localposition. Twists object around towards global force 
		///	direction. The application position is important.
		///</summary>
		GlobalAtLocalPos,
		///<summary>
		///	wind. 'the force is applied in the global space, at the globalposition'
		///</summary>
		GlobalAtGlobalPos
	} ;
}
