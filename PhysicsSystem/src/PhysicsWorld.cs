using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing.Design;
using Engine.MathEx;
using Engine.Utils;

namespace Engine.PhysicsSystem
{
	/// <summary>
	/// The physics system: its scenes, the global contact group table, materials and mesh geometry.
	/// A physics driver derives from it; <see cref="Init"/> starts the world with that driver.
	/// </summary>
	public abstract class PhysicsWorld
	{
		static PhysicsWorld instance;

		float stepSize = 1.0f / 60;
		PhysicsScene mainScene;
		List<PhysicsScene> scenes = new List<PhysicsScene>();

		/// <summary>
		/// One 32-bit row per contact group, kept symmetric: bit n of row g means group g makes
		/// contacts with group n.
		/// </summary>
		uint[] contactGroups = new uint[ 32 ];
		string[] contactGroupNames = new string[ 32 ];

		List<MaterialData> materials = new List<MaterialData>();
		Dictionary<string, _MeshGeometry> meshGeometries = new Dictionary<string, _MeshGeometry>();

		///////////////////////////////////////////

		public class MaterialData
		{
			public string Name;
			public float DefaultHardness = .5f;
			public float DefaultStaticFriction = .5f;
			public float DefaultDynamicFriction = .5f;
			public float DefaultRestitution = .5f;
			public float DefaultDensity = 500;
		}

		/// <summary>
		/// Lets the user pick one of the world's material names.
		/// </summary>
		public class MaterialNameEditor : UITypeEditor
		{
			public override UITypeEditorEditStyle GetEditStyle( ITypeDescriptorContext context )
			{
				return UITypeEditorEditStyle.DropDown;
			}
		}

		public class ConvexHullDecompositionDataItem
		{
			public Vec3[] Vertices;
			public int[] Indices;
		}

		/// <summary>
		/// Mesh geometry shared by the mesh shapes that use the same mesh, scale and type.
		/// </summary>
		public class _MeshGeometry
		{
			internal string key;
			internal int referenceCount;
			public Vec3[] Vertices;
			public int[] Indices;
			public Bounds Bounds;
			internal ConvexHullDecompositionDataItem[] convexHullDecompositionData;

			public ConvexHullDecompositionDataItem[] GetConvexHullDecompositionData()
			{
				return convexHullDecompositionData;
			}
		}

		///////////////////////////////////////////

		public static PhysicsWorld Instance
		{
			get { return instance; }
		}

		/// <summary>
		/// Starts the physics system on the given driver: the model manager, the contact groups and
		/// the main scene.
		/// </summary>
		public static void Init( PhysicsWorld driverWorld )
		{
			if( instance != null )
				Log.Fatal( "PhysicsWorld: Init: instance != null." );
			instance = driverWorld;

			PhysicsModelManager.Init();
			ContactGroupsInitializer.Init();
			driverWorld.mainScene = driverWorld.CreateScene( "Main scene" );
		}

		public static void Shutdown()
		{
			if( instance == null )
				return;
			PhysicsModelManager.Shutdown();
			while( instance.scenes.Count != 0 )
				instance.scenes[ instance.scenes.Count - 1 ].Dispose();
			instance = null;
		}

		/// <summary>
		/// The name of the physics driver, for messages.
		/// </summary>
		public abstract string DriverName { get; }

		protected abstract PhysicsScene OnCreateScene( string description );

		/// <summary>
		/// The default step of new scenes.
		/// </summary>
		public float StepSize
		{
			get { return stepSize; }
			set { stepSize = value; }
		}

		public PhysicsScene MainScene
		{
			get { return mainScene; }
		}

		public IList<PhysicsScene> Scenes
		{
			get { return scenes.AsReadOnly(); }
		}

		public PhysicsScene CreateScene( string description )
		{
			PhysicsScene scene = OnCreateScene( description );
			scenes.Add( scene );
			return scene;
		}

		internal void DestroyScene( PhysicsScene scene )
		{
			scenes.Remove( scene );
			if( mainScene == scene )
				mainScene = null;
		}

		/// <summary>
		/// Joint types from Joint.Type._Custom1 up that the driver implements.
		/// </summary>
		public virtual bool IsCustomJointImplemented( Joint.Type jointType )
		{
			return false;
		}

		#region Contact groups

		public int DefaultDynamicContactGroup { get; set; }
		public int NoContactGroup { get; set; }

		public void SetContactGroupName( int group, string name )
		{
			contactGroupNames[ group ] = name;
		}

		public string GetContactGroupName( int group )
		{
			return contactGroupNames[ group ];
		}

		/// <summary>
		/// The group of that name, or -1.
		/// </summary>
		public int GetContactGroupByName( string name )
		{
			return Array.IndexOf( contactGroupNames, name );
		}

		/// <summary>
		/// Sets both directions, and tells each scene that uses this global table.
		/// </summary>
		public void SetupContactGroups( int group0, int group1, bool makeContacts )
		{
			if( group0 < 0 || group0 >= 32 || group1 < 0 || group1 >= 32 )
				Log.Fatal( "PhysicsWorld: SetupContactGroups: group0 or group1 is not in 0..31." );

			if( makeContacts )
			{
				contactGroups[ group0 ] |= 1u << group1;
				contactGroups[ group1 ] |= 1u << group0;
			}
			else
			{
				contactGroups[ group0 ] &= ~( 1u << group1 );
				contactGroups[ group1 ] &= ~( 1u << group0 );
			}

			foreach( PhysicsScene scene in scenes )
			{
				if( !scene.SpecialContactGroupsEnabled )
					scene.OnUpdateContactGroups( group0, group1, makeContacts );
			}
		}

		/// <summary>
		/// Sets the group against every group, itself included.
		/// </summary>
		public void SetupContactGroup( int group, bool makeContacts )
		{
			for( int n = 0; n < 32; n++ )
				SetupContactGroups( group, n, makeContacts );
		}

		public bool IsContactGroupsContactable( int group0, int group1 )
		{
			return ( contactGroups[ group0 ] & ( 1u << group1 ) ) != 0;
		}

		public uint GetContactGroupMask( int group )
		{
			return contactGroups[ group ];
		}

		#endregion

		#region Materials

		/// <summary>
		/// The materials shapes can name (the host fills them from its configuration).
		/// </summary>
		public IList<MaterialData> Materials
		{
			get { return materials; }
		}

		/// <summary>
		/// The material of that name, or null.
		/// </summary>
		public MaterialData GetMaterialDataByName( string name )
		{
			return materials.Find( m => m.Name == name );
		}

		#endregion

		#region Mesh geometry

		/// <summary>
		/// Reads the vertices and triangle indices of a mesh file. The physics system reads no mesh
		/// format itself: a driver or host that can overrides this.
		/// </summary>
		protected virtual bool OnLoadMeshGeometry( string meshName, out Vec3[] vertices, out int[] indices )
		{
			vertices = null;
			indices = null;
			return false;
		}

		/// <summary>
		/// The shared geometry of the mesh at that scale, or null where the mesh cannot be read.
		/// Each geometry handed out goes back through <see cref="ReleaseMeshGeometry"/>.
		/// </summary>
		public _MeshGeometry GetMeshGeometry( string meshName, Vec3 meshScale, MeshShape.MeshTypes meshType, int convexHullDecompositionMaxTriangles, int convexHullDecompositionMaxVerticesPerConvexHull, short[] perTriangleMaterialIndices )
		{
			string key = string.Format( "{0}|{1}|{2}|{3}|{4}", meshName, meshScale, meshType, convexHullDecompositionMaxTriangles, convexHullDecompositionMaxVerticesPerConvexHull );
			_MeshGeometry geometry;
			if( !meshGeometries.TryGetValue( key, out geometry ) )
			{
				Vec3[] vertices;
				int[] indices;
				if( string.IsNullOrEmpty( meshName ) || !OnLoadMeshGeometry( meshName, out vertices, out indices ) )
					return null;

				geometry = new _MeshGeometry();
				geometry.key = key;
				geometry.Vertices = new Vec3[ vertices.Length ];
				geometry.Indices = indices;
				geometry.Bounds = Bounds.Cleared;
				for( int n = 0; n < vertices.Length; n++ )
				{
					geometry.Vertices[ n ] = vertices[ n ] * meshScale;
					geometry.Bounds.Add( geometry.Vertices[ n ] );
				}
				meshGeometries.Add( key, geometry );
			}
			geometry.referenceCount++;
			return geometry;
		}

		public void ReleaseMeshGeometry( _MeshGeometry geometry )
		{
			geometry.referenceCount--;
			if( geometry.referenceCount == 0 )
				meshGeometries.Remove( geometry.key );
		}

		#endregion
	}
}
