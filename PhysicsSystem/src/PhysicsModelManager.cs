/*
 * Caches physics models by normalized resource name in one process-wide instance, which Init
 * creates and Shutdown tears down after disposing every cached model. Load returns a cached model
 * or loads and caches a new one, and Release disposes and drops a single entry.
 */
#region Using directives
using System;
using System.Collections.Generic;
using Engine.Utils;
using Engine.FileSystem;
using Engine.MathEx;

using Engine.PhysicsSystem;
#endregion

namespace Engine.PhysicsSystem
{
	internal class PhysicsModelManager
	{
		static PhysicsModelManager instance;
		Dictionary<string, PhysicsModel> physicsModels = new Dictionary<string, PhysicsModel>();

		public PhysicsModelManager()
		{
		}

		public static void Init()
		{
			if( instance != null )
				Log.Fatal( "PhysicsModelDeclarationManager: Init: instance != null." );
			instance = new PhysicsModelManager();
		}

		public static void Shutdown()
		{
			if( instance != null )
			{
				instance.Clear();
				instance = null;
			}
		}

		static public PhysicsModelManager Instance
		{
			get { return instance; }
		}

		public PhysicsModel Load( string name )
		{
			// Names are lowercased and slashes become backslashes, so 'Models/Box' and
			// 'models\Box' share one cache entry; Release normalizes names the same way.
			name = name.ToLower().Replace( '/', '\\' );

			//ищем в загруженных
			PhysicsModel oldPhysicsModel;
			if( physicsModels.TryGetValue( name, out oldPhysicsModel ) )
				return oldPhysicsModel;

			//загрузить текстовый блок из ресурса
			TextBlock textBlock = TextBlockUtils.LoadFromVirtualFile( name );
			if( textBlock == null )
				return null;

			PhysicsModel newPhysicsModel = PhysicsWorld.Instance.MainScene.CreatePhysicsModel();
			// A model that fails to load is disposed and not cached, so the next Load for that
			// name reads the file again.
			if( !newPhysicsModel.Load( textBlock, name ) )
			{
				newPhysicsModel.Dispose();
				return null;
			}

			physicsModels.Add( name, newPhysicsModel );

			return newPhysicsModel;
		}

		public void Clear()
		{
			foreach( var physModel in physicsModels.Values )
				physModel.Dispose();
			physicsModels.Clear();
		}

		public void Release( string name )
		{
			name = name.ToLower().Replace( '/', '\\' );

			PhysicsModel physicsModel;
			if( !physicsModels.TryGetValue( name, out physicsModel ) )
				return;

			physicsModel.Dispose();
			physicsModels.Remove( name );
		}
	}
}
