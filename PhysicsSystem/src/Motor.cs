/*
 * Base for scene motors: holds a name, enabled state, user data and motor type, and tracks whether
 * the motor is in its scene's active list. Setting PushedToWorld adds or removes the motor's
 * single linked-list node in the scene's motors list, deferring removal while the scene runs its
 * after-simulate pass, then lets the subclass react through OnUpdatePushedToWorld. Load and save
 * round-trip the name and enabled state, and world serialization writes only values that differ
 * from a declaration motor.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.ComponentModel;
using Engine.FileSystem;
using Engine.Utils;

#endregion

namespace Engine.PhysicsSystem
{
	/// <summary>
	/// A base class for the all motors.
	/// </summary>
	public abstract class Motor : IDisposable
	{
		/// <summary>
		/// Created once in the constructor and reused for every add and remove, so the motor sits
		/// in at most one scene list.
		/// </summary>
		internal LinkedListNode<Motor> node;
		PhysicsScene scene;
		Type motorType;
		string name = "";
		bool enabled = true;

		object internalUserData;
		object userData;

		bool disposed;

		internal bool pushedToWorld;

		public enum Type
		{
			Geared,
			Servo,
			Attractor,
		}

		protected Motor( PhysicsScene scene, Type motorType )
		{
			this.scene = scene;
			node = new LinkedListNode<Motor>( this );
			this.motorType = motorType;
		}

		public virtual void Dispose()
		{
			if( !disposed )
			{
				// Leaving the world first takes the motor out of the scene's list; a second
				// Dispose skips this block.
				PushedToWorld = false;
				disposed = true;
			}

			GC.SuppressFinalize( this );
		}

		[Browsable( false )]
		public PhysicsScene Scene
		{
			get { return scene; }
		}

		[Browsable( false )]
		public Type MotorType
		{
			get { return motorType; }
		}

		[Browsable( false )]
		public bool IsDisposed
		{
			get { return disposed; }
		}

		[LocalizedDisplayName( "Name", "PhysicsSystem" )]
		[LocalizedDescription( "Name of the motor.", "PhysicsSystem" )]
		[LocalizedCategory( "General", "PhysicsSystem" )]
		public string Name
		{
			get { return name; }
			set { name = value; }
		}

		[Browsable( false )]
		[EditorBrowsable( EditorBrowsableState.Never )]
		public object _InternalUserData
		{
			get { return internalUserData; }
			set { internalUserData = value; }
		}

		[Browsable( false )]
		public object UserData
		{
			get { return userData; }
			set { userData = value; }
		}

		protected virtual void OnSetEnabled()
		{
		}

		[LocalizedCategory( "General", "PhysicsSystem" )]
		[DefaultValue( true )]
		[LocalizedDescription( "Determines if this motor is currently enabled.", "PhysicsSystem" )]
		[LocalizedDisplayName( "Enabled", "PhysicsSystem" )]
		[TypeConverter( typeof( LocalizedBooleanConverter ) )]
		public bool Enabled
		{
			get { return enabled; }
			set
			{
				// OnSetEnabled runs on every assignment, even when the value is unchanged.
				enabled = value;
				OnSetEnabled();
			}
		}

		protected abstract void OnUpdatePushedToWorld();

		[Browsable( false )]
		public bool PushedToWorld
		{
			get { return pushedToWorld; }
			set
			{
				// An unchanged value returns early, so the node is never added twice, since
				// LinkedList throws for a node already in a list.
				if( pushedToWorld == value )
					return;
				pushedToWorld = value;
				if( pushedToWorld )
					Scene.motors.AddLast( node );
				else
				{
					// While the scene is iterating its motors, removal is deferred to motorsToDelete
					// so the list is not modified mid-enumeration.
					if( Scene.insideAfterSimulate )
						Scene.motorsToDelete.Add( this );
					else
						Scene.motors.Remove( node );
				}

				// The subclass hook runs after the list change, including when removal was only
				// queued.
				OnUpdatePushedToWorld();
			}
		}

		protected internal virtual void OnCopyDataFrom( Motor source )
		{
			Name = source.name;
			Enabled = source.enabled;
		}

		protected internal virtual bool OnLoad( TextBlock block, string modelFileName )
		{
			// The motor's name is stored as the block's data rather than as an attribute.
			Name = block.Data;

			if( block.IsAttributeExist( "enabled" ) )
				Enabled = bool.Parse( block.GetAttribute( "enabled" ) );

			return true;
		}

		protected internal virtual void OnSave( TextBlock block )
		{
			block.Data = Name;

			// Enabled is written only when false, matching the default of true that OnLoad keeps
			// when the attribute is absent.
			if( !Enabled )
				block.SetAttribute( "enabled", Enabled.ToString() );
		}

		protected internal virtual void OnLoadWorldSerialization( TextBlock block )
		{
			if( block.IsAttributeExist( "name" ) )
				Name = block.GetAttribute( "name" );
			if( block.IsAttributeExist( "enabled" ) )
				Enabled = bool.Parse( block.GetAttribute( "enabled" ) );
		}

		protected internal virtual void OnSaveWorldSerialization( Motor motorDeclaration, TextBlock block )
		{
			// Only values that differ from the declaration motor are written;
			// OnLoadWorldSerialization applies just the attributes present, so absent values are
			// left as they are.
			if( Name != motorDeclaration.Name )
				block.SetAttribute( "name", Name.ToString() );
			if( Enabled != motorDeclaration.Enabled )
				block.SetAttribute( "enabled", Enabled.ToString() );
		}

		protected internal virtual void OnUpdate()
		{
		}
	}
}
