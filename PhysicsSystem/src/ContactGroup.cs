namespace Engine.PhysicsSystem
{
	/// <summary>
	/// Represents groups of shapes that can be used to create some additional rules for calculation of collisions.
	/// </summary>
	/// <remarks>
	/// The HC group considers all shapes. The C group considers shapes with contacts and collisions enabled. The D 
	/// group considers shapes with contacts enabled, but collisions disabled. The NC group considers shapes with 
	/// collisions disabled, but contacts enabled.
	/// </remarks>
	public enum ContactGroup
	{
		/////////////////////////////////////////
		//predefined groups

		///<summary>The HC group considers all shapes.</summary>
		CastAll,
		///<summary>The C group considers shapes with contacts and collisions enabled.</summary>
		Collision,
		///<summary>The D group considers shapes with contacts enabled, but collisions disabled.</summary>
		Dynamic,
		///<summary>The NC group considers shapes with collisions and contacts disabled.</summary>
		NoContact,

		///<summary>Only HC.</summary>
		CastOnlyCollision,
		///<summary>Only C.</summary>
		CastOnlyDynamic,
		///<summary>Only D.</summary>
		CastOnlyContact,

		/////////////////////////////////////////
		//user groups

		/// <summary>
		/// Custom user group #1.
		/// </summary>
		CustomUserGroup1,
		/// <summary>
		/// Custom user group #2.
		/// </summary>
		CustomUserGroup2,
		/// <summary>
		/// Custom user group #3.
		/// </summary>
		CustomUserGroup3,
		/// <summary>
		/// Custom user group #4.
		/// </summary>
		CustomUserGroup4,
		/// <summary>
		/// Custom user group #5.
		/// </summary>
		CustomUserGroup5,
		/// <summary>
		/// Custom user group #6.
		/// </summary>
		CustomUserGroup6,
		/// <summary>
		/// Custom user group #7.
		/// </summary>
		CustomUserGroup7,
		/// <summary>
		/// Custom user group #8.
		/// </summary>
		CustomUserGroup8,
	}
}
