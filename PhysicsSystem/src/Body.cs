using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using Engine.MathEx;
using Engine.Utils;
using Engine.FileSystem;

namespace Engine.PhysicsSystem
{
	/// <summary>
	/// A rigid body of a physical scene: its shapes, pose and velocities. Create it by
	/// <see cref="PhysicsScene.CreateBody"/>; the physics driver implements the abstract members.
	/// </summary>
	public abstract class Body : IDisposable
	{
		PhysicsScene scene;
		internal LinkedListNode<Body> bodyNode;
		string name = "";
		bool pushedToWorld;
		bool disposed;
		bool isStatic;
		bool sleeping;

		/// <summary>
		/// The pose, as fields so that shapes can pass them by reference.
		/// </summary>
		internal Vec3 _Position;
		internal Quat _Rotation = Quat.Identity;
		Vec3 linearVelocity;
		Vec3 angularVelocity;

		/// <summary>
		/// Set when the pose is set, so that the next Simulate takes the old pose again even while the
		/// body sleeps.
		/// </summary>
		internal int updateIkCounter;

		List<Shape> shapes = new List<Shape>();
		ReadOnlyCollection<Shape> shapesReadOnly;

		// -1 marks the cached volume and mass as stale.
		float cachedVolume = -1;
		float cachedMass = -1;
		bool cachedBoundsValid;
		Bounds cachedBounds;

		List<Motor> relatedMotors;

		object internalUserData;
		object userData;

		public delegate void CollisionDelegate( ref CollisionEvent collisionEvent );
		CollisionDelegate collision;

		///////////////////////////////////////////

		protected Body( PhysicsScene scene )
		{
			this.scene = scene;
			bodyNode = new LinkedListNode<Body>( this );
			shapesReadOnly = shapes.AsReadOnly();
			OldRotation = Quat.Identity;
		}

		/// <summary>
		/// Disposes the joints and motors that use this body, then leaves the world.
		/// </summary>
		public void Dispose()
		{
			if( !disposed )
			{
				while( relatedMotors != null && relatedMotors.Count != 0 )
					relatedMotors[ relatedMotors.Count - 1 ].Dispose();
				while( RelatedJoints != null && RelatedJoints.Count != 0 )
					RelatedJoints[ RelatedJoints.Count - 1 ].Dispose();

				PushedToWorld = false;

				foreach( Shape shape in shapes )
					shape.DestroyInternal();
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
		public bool IsDisposed
		{
			get { return disposed; }
		}

		[LocalizedDisplayName( "Name", "PhysicsSystem" )]
		[LocalizedCategory( "General", "PhysicsSystem" )]
		public string Name
		{
			get { return name; }
			set { name = value; }
		}

		[LocalizedDisplayName( "Static", "PhysicsSystem" )]
		[LocalizedCategory( "General", "PhysicsSystem" )]
		[DefaultValue( false )]
		public bool Static
		{
			get { return isStatic; }
			set { isStatic = value; }
		}

		[Browsable( false )]
		public bool Sleeping
		{
			get { return sleeping; }
			set { sleeping = value; }
		}

		/// <summary>
		/// Links the body into the scene's body list, or unlinks it; while the scene runs its
		/// after-step loops the removal waits in the scene's delete list.
		/// </summary>
		[Browsable( false )]
		public bool PushedToWorld
		{
			get { return pushedToWorld; }
			set
			{
				if( pushedToWorld == value )
					return;
				pushedToWorld = value;

				if( pushedToWorld )
				{
					scene.bodies.AddLast( bodyNode );
					scene.pushedToWorldBodies++;
				}
				else
				{
					if( scene.insideAfterSimulate )
						scene.bodiesToDelete.Add( this );
					else
						scene.bodies.Remove( bodyNode );
				}

				OnUpdatePushedToWorld();
			}
		}

		protected abstract void OnUpdatePushedToWorld();

		[LocalizedDisplayName( "Position", "PhysicsSystem" )]
		[LocalizedCategory( "Transform", "PhysicsSystem" )]
		public Vec3 Position
		{
			get { return _Position; }
			set
			{
				_Position = value;
				updateIkCounter = 1;
				_NeedUpdateCachedBounds();
			}
		}

		[LocalizedDisplayName( "Rotation", "PhysicsSystem" )]
		[LocalizedCategory( "Transform", "PhysicsSystem" )]
		public Quat Rotation
		{
			get { return _Rotation; }
			set
			{
				_Rotation = value;
				updateIkCounter = 1;
				_NeedUpdateCachedBounds();
			}
		}

		public void SetTransform( Vec3 position, Quat rotation )
		{
			Position = position;
			Rotation = rotation;
		}

		public void GetTransform( out Mat4 result )
		{
			result = new Mat4( _Rotation.ToMat3(), _Position );
		}

		/// <summary>
		/// The pose and velocities at the start of the last Simulate call and step.
		/// </summary>
		[Browsable( false )]
		public Vec3 OldPosition { get; internal set; }
		[Browsable( false )]
		public Quat OldRotation { get; internal set; }
		[Browsable( false )]
		public Vec3 OldLinearVelocity { get; internal set; }
		[Browsable( false )]
		public Vec3 OldAngularVelocity { get; internal set; }

		[LocalizedDisplayName( "LinearVelocity", "PhysicsSystem" )]
		[LocalizedCategory( "Velocity", "PhysicsSystem" )]
		public Vec3 LinearVelocity
		{
			get { return linearVelocity; }
			set { linearVelocity = value; }
		}

		[LocalizedDisplayName( "AngularVelocity", "PhysicsSystem" )]
		[LocalizedCategory( "Velocity", "PhysicsSystem" )]
		public Vec3 AngularVelocity
		{
			get { return angularVelocity; }
			set { angularVelocity = value; }
		}

		/// <summary>
		/// Adds a force for the next simulation step. The type tells the space of the vector and
		/// of the position; the torque types turn the body only.
		/// </summary>
		public abstract void AddForce( ForceType type, float time, Vec3 vector, Vec3 pos );

		/// <summary>
		/// Called by the scene for each body in each step, before the driver's step.
		/// </summary>
		protected internal abstract void UpdateXYZPhysicsPositionVelocity( float stepSize );

		protected internal abstract void OnShapeSetMaterialProperty( Shape shape );
		protected internal abstract void OnShapeSetContactGroup( Shape shape );

		///////////////////////////////////////////

		[Browsable( false )]
		public IList<Shape> Shapes
		{
			get { return shapesReadOnly; }
		}

		/// <summary>
		/// Adds a shape of the given type. New shapes make contacts in the default dynamic group.
		/// </summary>
		public Shape CreateShape( Shape.Type shapeType )
		{
			if( PushedToWorld )
				Log.Fatal( "Body: CreateShape: Unable to create a shape while body is created in the world." );

			Shape shape = null;
			switch( shapeType )
			{
			case Shape.Type.Box: shape = new BoxShape(); break;
			case Shape.Type.Sphere: shape = new SphereShape(); break;
			case Shape.Type.Capsule: shape = new CapsuleShape(); break;
			case Shape.Type.Cylinder: shape = new CylinderShape(); break;
			case Shape.Type.Mesh: shape = new MeshShape(); break;
			default: Log.Fatal( "Body: CreateShape: Shape type \"{0}\" is not supported.", shapeType ); break;
			}

			shape.SetBodyInternal( this, shapes.Count );
			shapes.Add( shape );
			shape.Contact = true;

			NeedUpdateCachedVolumeAndBodyMass();
			_NeedUpdateCachedBounds();
			return shape;
		}

		/// <summary>
		/// The sum of the shapes' volumes.
		/// </summary>
		[Browsable( false )]
		public float Volume
		{
			get
			{
				if( cachedVolume < 0 )
					UpdateCachedVolumeAndMass();
				return cachedVolume;
			}
		}

		/// <summary>
		/// The sum of the shapes' masses, each from its density and volume.
		/// </summary>
		[Browsable( false )]
		public float Mass
		{
			get
			{
				if( cachedMass < 0 )
					UpdateCachedVolumeAndMass();
				return cachedMass;
			}
		}

		void UpdateCachedVolumeAndMass()
		{
			cachedVolume = 0;
			cachedMass = 0;
			foreach( Shape shape in shapes )
			{
				cachedVolume += shape.Volume;
				cachedMass += shape.OnCalculateMass();
			}
		}

		internal void NeedUpdateCachedVolumeAndBodyMass()
		{
			cachedVolume = -1;
			cachedMass = -1;
		}

		public void _NeedUpdateCachedBounds()
		{
			cachedBoundsValid = false;
		}

		/// <summary>
		/// The union of the shapes' bounds; a body without shapes gives its position.
		/// </summary>
		public void GetGlobalBounds( out Bounds result )
		{
			if( !cachedBoundsValid )
			{
				cachedBounds = Bounds.Cleared;
				foreach( Shape shape in shapes )
				{
					Bounds b;
					shape.GetGlobalBounds( out b );
					cachedBounds.Add( ref b );
				}
				if( cachedBounds.IsCleared() )
					cachedBounds = new Bounds( _Position, _Position );
				cachedBoundsValid = true;
			}
			result = cachedBounds;
		}

		public Bounds GetGlobalBounds()
		{
			Bounds result;
			GetGlobalBounds( out result );
			return result;
		}

		///////////////////////////////////////////

		/// <summary>
		/// The joints that use this body; null until the first one.
		/// </summary>
		[Browsable( false )]
		public IList<Joint> RelatedJoints { get; internal set; }

		[Browsable( false )]
		public IList<Motor> RelatedMotors
		{
			get { return relatedMotors; }
		}

		public void _AddRelatedMotorInternal( Motor motor )
		{
			if( relatedMotors == null )
				relatedMotors = new List<Motor>();
			relatedMotors.Add( motor );
		}

		public void _RemoveRelatedMotorInternal( Motor motor )
		{
			relatedMotors.Remove( motor );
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

		/// <summary>
		/// Occurs for each contact of the body's shapes after a simulation step.
		/// </summary>
		public event CollisionDelegate Collision
		{
			add { collision += value; }
			remove { collision -= value; }
		}

		internal bool IsCollisionEventHandled()
		{
			return collision != null;
		}

		internal void OnCollision( ref CollisionEvent collisionEvent )
		{
			if( collision != null )
				collision( ref collisionEvent );
		}

		public void DebugRender( DebugGeometry debugGeometry, float timeInterpolate, float alpha, bool simpleGeometry, bool specialColorEnabled, ColorValue specialColor )
		{
			if( specialColorEnabled )
				debugGeometry.Color = specialColor;
			else
				debugGeometry.Color = Static || Sleeping ? new ColorValue( 0, 0, 1, alpha ) : new ColorValue( 0, 1, 0, alpha );
			foreach( Shape shape in shapes )
				shape.DebugRender( debugGeometry, timeInterpolate, simpleGeometry );
		}

		public override string ToString()
		{
			string s = ToolsLocalization.Translate( "PhysicsSystem", "Body" );
			if( !string.IsNullOrEmpty( Name ) )
				s += ": " + Name;
			return s;
		}

		#region ReadWrite

		internal void InternalCopyDataFrom( Body source )
		{
			Name = source.Name;
			Static = source.Static;
			SetTransform( source.Position, source.Rotation );
			foreach( Shape shape in source.shapes )
				CreateShape( shape.ShapeType ).OnCopyDataFrom( shape );
		}

		/// <summary>
		/// The name is the block's data; each "shape" child gives a shape of its "type".
		/// </summary>
		internal bool Load( TextBlock block, string modelFileName )
		{
			Name = block.Data;
			if( block.IsAttributeExist( "static" ) )
				Static = bool.Parse( block.GetAttribute( "static" ) );
			if( block.IsAttributeExist( "position" ) )
				Position = Vec3.Parse( block.GetAttribute( "position" ) );
			if( block.IsAttributeExist( "rotation" ) )
				Rotation = Quat.Parse( block.GetAttribute( "rotation" ) );

			foreach( TextBlock shapeBlock in block.Children )
			{
				if( shapeBlock.Name != "shape" )
					continue;
				Shape.Type type = (Shape.Type)Enum.Parse( typeof( Shape.Type ), shapeBlock.GetAttribute( "type" ), true );
				if( !CreateShape( type ).OnLoad( shapeBlock, modelFileName ) )
					return false;
			}
			return true;
		}

		internal void Save( TextBlock block )
		{
			block.Data = Name;
			if( Static )
				block.SetAttribute( "static", Static.ToString() );
			if( Position != Vec3.Zero )
				block.SetAttribute( "position", Position.ToString() );
			if( Rotation != Quat.Identity )
				block.SetAttribute( "rotation", Rotation.ToString() );

			foreach( Shape shape in shapes )
			{
				TextBlock shapeBlock = block.AddChild( "shape" );
				shapeBlock.SetAttribute( "type", shape.ShapeType.ToString().ToLower() );
				shape.OnSave( shapeBlock );
			}
		}

		/// <summary>
		/// Only the attributes present are applied over the state held.
		/// </summary>
		internal void InternalLoadWorldSerialization( TextBlock block )
		{
			if( block.IsAttributeExist( "position" ) )
				Position = Vec3.Parse( block.GetAttribute( "position" ) );
			if( block.IsAttributeExist( "rotation" ) )
				Rotation = Quat.Parse( block.GetAttribute( "rotation" ) );
			if( block.IsAttributeExist( "linearVelocity" ) )
				LinearVelocity = Vec3.Parse( block.GetAttribute( "linearVelocity" ) );
			if( block.IsAttributeExist( "angularVelocity" ) )
				AngularVelocity = Vec3.Parse( block.GetAttribute( "angularVelocity" ) );
			if( block.IsAttributeExist( "sleeping" ) )
				Sleeping = bool.Parse( block.GetAttribute( "sleeping" ) );
		}

		/// <summary>
		/// Writes the state that differs from the declaration body.
		/// </summary>
		internal void InternalSaveWorldSerialization( Body declarationBody, TextBlock block )
		{
			if( Position != declarationBody.Position )
				block.SetAttribute( "position", Position.ToString() );
			if( Rotation != declarationBody.Rotation )
				block.SetAttribute( "rotation", Rotation.ToString() );
			if( LinearVelocity != declarationBody.LinearVelocity )
				block.SetAttribute( "linearVelocity", LinearVelocity.ToString() );
			if( AngularVelocity != declarationBody.AngularVelocity )
				block.SetAttribute( "angularVelocity", AngularVelocity.ToString() );
			if( Sleeping != declarationBody.Sleeping )
				block.SetAttribute( "sleeping", Sleeping.ToString() );
		}

		#endregion
	}
}
