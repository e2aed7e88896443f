/*
 * Sets up the physics world's 32 contact groups at startup by resetting each one, naming groups 0
 * to 6 and enabling pairs: 2 with 2 and 1, 4 with 1, 5 with 2, and 6 with 1 and 2.
 */
namespace Engine.PhysicsSystem
{
	internal static class ContactGroupsInitializer
	{
		public static void Init()
		{
			// The reset must run first, or it would overwrite the true settings that follow. Group
			// 2 is stored as DefaultDynamicContactGroup and group 3 as NoContactGroup.
			for( int group = 0; group < 32; group++ )
				PhysicsWorld.Instance.SetupContactGroup( group, false );

			PhysicsWorld.Instance.SetContactGroupName( 0, "castAll" );
			PhysicsWorld.Instance.SetupContactGroup( 0, true );

			PhysicsWorld.Instance.SetContactGroupName( 1, "collision" );

			PhysicsWorld.Instance.SetContactGroupName( 2, "dynamic" );
			PhysicsWorld.Instance.SetupContactGroups( 2, 2, true );
			PhysicsWorld.Instance.SetupContactGroups( 2, 1, true );
			PhysicsWorld.Instance.DefaultDynamicContactGroup = 2;

			PhysicsWorld.Instance.SetContactGroupName( 3, "noContact" );
			PhysicsWorld.Instance.NoContactGroup = 3;

			PhysicsWorld.Instance.SetContactGroupName( 4, "castOnlyCollision" );
			PhysicsWorld.Instance.SetupContactGroups( 4, 1, true );

			PhysicsWorld.Instance.SetContactGroupName( 5, "castOnlyDynamic" );
			PhysicsWorld.Instance.SetupContactGroups( 5, 2, true );

			PhysicsWorld.Instance.SetContactGroupName( 6, "castOnlyContact" );
			PhysicsWorld.Instance.SetupContactGroups( 6, 1, true );
			PhysicsWorld.Instance.SetupContactGroups( 6, 2, true );
		}
	}
}
