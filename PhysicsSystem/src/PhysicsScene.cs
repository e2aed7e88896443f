/*
 * Holds the bodies, vehicles, joints and motors of one physics scene and drives them with a
 * fixed-step loop, while the solver work is left to a subclass through the abstract On* methods.
 * Simulate adds each frame's delta to an accumulator and runs whole steps of StepSize. Each step
 * updates motors and bodies, runs the backend step and vehicles, checks joint breaking, dispatches
 * collision events buffered by AddCollisionEvent, applies deferred removals and raises PostStep.
 * Contact filtering uses either a per-scene 32x32 bit matrix or the world's settings, and every
 * change is pushed to the backend through OnUpdateContactGroups. Ray and volume casts count
 * themselves and can log their queries before delegating to the backend.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Engine.MathEx;
using Engine.Utils;

namespace Engine.PhysicsSystem
{
	/// <summary>
	/// Represents a physical scene, which contains objects and constraints.
	/// </summary>
	/// <remarks>
	/// <para>
	/// To activate physics in the engine, use the <see cref="PhysicsWorld"/> class. You must create an instance of that class.
	/// </para>
	/// </remarks>
	/// <seealso cref="PhysicsWorld"/>
	public abstract class PhysicsScene
	{
		string description;
		/// <summary>
		/// The backend learns of a new value only through the MaxIterationCount setter, which calls
		/// OnSetMaxIterationCount.
		/// </summary>
		int maxIterationCount = 10;
		float stepSize;
		/// <summary>
		/// Default gravity points down the negative Z axis; the backend is told of changes only
		/// through the Gravity setter.
		/// </summary>
		Vec3 gravity = new Vec3( 0, 0, -9.81f );
		bool specialContactGroupsEnabled;

		/// <summary>
		/// Row n is a bit mask of the groups that group n collides with; bit m set means n and m
		/// make contacts. All rows start at zero, so enabling special groups without any setup
		/// makes every group pair non-contactable.
		/// </summary>
		uint[] specialContactGroups = new uint[ 32 ];

		//list of all bodies in the scene
		internal LinkedList<Body> bodies = new LinkedList<Body>();
		/// <summary>
		/// Removal from these lists goes through the LinkedListNode kept on each object (bodyNode,
		/// baseNode, wJ, node), so removing from these lists needs no search.
		/// </summary>
		internal LinkedList<PhysicsVehicle> vehicles = new LinkedList<PhysicsVehicle>();
		internal LinkedList<Joint> joints = new LinkedList<Joint>();
		internal LinkedList<Motor> motors = new LinkedList<Motor>();

		/// <summary>
		/// Wrappers built once in the constructor over the internal lists and returned by the
		/// public collection properties instead of the lists themselves.
		/// </summary>
		readonly ReadOnlyICollection<Body> _bodies;
		readonly ReadOnlyICollection<PhysicsVehicle> _vehicles;
		readonly ReadOnlyICollection<Joint> _joints;
		readonly ReadOnlyICollection<Motor> _motors;

		/// <summary>
		/// Simulated time not yet consumed; after each Simulate call it holds the remainder smaller
		/// than one StepSize.
		/// </summary>
		float stepSizeAccumulator;

		//for delayed deleting
		internal List<Body> bodiesToDelete = new List<Body>();
		internal List<PhysicsVehicle> vehiclesToDelete = new List<PhysicsVehicle>();
		internal List<Joint> jointsToDelete = new List<Joint>();
		internal List<Motor> motorsToDelete = new List<Motor>();
		/// <summary>
		/// True only while joint breaking and collision callbacks run inside a step; it is internal
		/// so other code in the assembly can read it.
		/// </summary>
		internal bool insideAfterSimulate;

		//collision events
		CollisionEvent[] collisionEvents = new CollisionEvent[ 256 ];
		/// <summary>
		/// Number of valid entries at the front of collisionEvents; reset to zero after each step's
		/// dispatch.
		/// </summary>
		int collisionEventCount;
		/// <summary>
		/// Steps left before the event buffer is checked for shrinking; it starts at zero, so the
		/// very first step reinitialises the buffer.
		/// </summary>
		int resizeCounter;
		public delegate void PostStepDelegate( PhysicsScene scene );
		PostStepDelegate postStep;

		bool enableCollisionEvents = true;

		bool enableSimulation = true;

		bool disposed;

		long rayCasts;
		long volumeCasts;
		long createdBodies;
		/// <summary>
		/// Internal so other classes in the assembly can update it; nothing in this class
		/// increments it.
		/// </summary>
		internal long pushedToWorldBodies;

		bool enableDebugVisualization;

		RayVolumeCastsStatisticsClass rayVolumeCastsStatisticsClass = new RayVolumeCastsStatisticsClass();

		///////////////////////////////////////////

		protected abstract void OnSimulationStep();

		protected abstract void OnSetStepSize();
		protected abstract void OnSetMaxIterationCount();

		protected abstract RayCastResult OnRayCast( Ray ray, int contactGroup );
		protected abstract RayCastResult[] OnRayCastPiercing( Ray ray, int contactGroup );
		protected abstract Body[] OnVolumeCast( Bounds bounds, int contactGroup );
		protected abstract Body[] OnVolumeCast( Box box, int contactGroup );
		protected abstract Body[] OnVolumeCast( Sphere sphere, int contactGroup );
		protected abstract Body[] OnVolumeCast( Capsule capsule, int contactGroup );

		protected abstract void OnSetGravity();
		/// <summary>
		/// Called for one group pair at a time, either by SetupSpecialContactGroups or for all
		/// 32x32 pairs when SpecialContactGroupsEnabled changes.
		/// </summary>
		protected internal abstract void OnUpdateContactGroups( int group0, int group1, bool makeContacts );

		protected abstract Body OnCreateBody();
		protected abstract Joint OnCreateJointByType( Joint.Type jointType, Body body1, Body body2 );

		///////////////////////////////////////////

		protected PhysicsScene( string description )
		{
			_bodies = new ReadOnlyICollection<Body>( bodies );
			_vehicles = new ReadOnlyICollection<PhysicsVehicle>( vehicles );
			_joints = new ReadOnlyICollection<Joint>( joints );
			_motors = new ReadOnlyICollection<Motor>( motors );
			this.description = description;
			// Assigned to the field directly, so OnSetStepSize is not called during construction.
			stepSize = PhysicsWorld.Instance.StepSize;
		}

		public event PostStepDelegate PostStep
		{
			// Synchronized locks on the scene instance for add and remove; the invocation in
			// Simulate does not take that lock.
			[MethodImpl( MethodImplOptions.Synchronized )]
			add { postStep += value; }
			[MethodImpl( MethodImplOptions.Synchronized )]
			remove { postStep -= value; }
		}

		public void Dispose()
		{
			// Only the first call asks the world to destroy the scene; the scene is marked
			// disposed even when no world instance exists.
			if( !disposed )
			{
				if( PhysicsWorld.Instance != null )
					PhysicsWorld.Instance.DestroyScene( this );
				disposed = true;
			}
			GC.SuppressFinalize( this );
		}

		/// <summary>
		/// Gets the informative description of the physical scene.
		/// </summary>
		public string Description
		{
			get { return description; }
		}

		public bool EnableCollisionEvents
		{
			get { return enableCollisionEvents; }
			set { enableCollisionEvents = value; }
		}

		/// <summary>
		/// Whether to allow the simulation.
		/// </summary>
		public bool EnableSimulation
		{
			get { return enableSimulation; }
			set { enableSimulation = value; }
		}

		/// <summary>
		/// Runs as many whole steps as the accumulated time allows, possibly none, so PostStep and
		/// all per-step work may fire zero or several times per call.
		/// </summary>
		public void Simulate( float delta )
		{
			if( !enableSimulation )
				return;

			// Old position and rotation are captured once per call, before any step, and only for
			// bodies that are awake or have a nonzero updateIkCounter.
			foreach( Body body in bodies )
			{
				int _uik = body.updateIkCounter;
				if( !body.Sleeping || _uik != 0 )
				{
					// A nonzero updateIkCounter forces this capture even for a sleeping body and
					// counts down by one per Simulate call.
					if( _uik != 0 )
						body.updateIkCounter--;

					body.OldPosition = body.Position;
					body.OldRotation = body.Rotation;
				}
			}

			stepSizeAccumulator += delta;
			// With StepSize 0.02 and a leftover of 0, a delta of 0.05 runs two steps (0.05, then
			// 0.03) and leaves 0.01 for the next call.
			while( stepSizeAccumulator >= StepSize )
			{
				//update motors
				foreach( Motor motor in motors )
				{
					if( motor.Enabled )
						motor.OnUpdate();
				}

				//simulate
				foreach( Body body in bodies )
				{
					// Velocities are saved before the body update and backend step, so the Old*
					// values hold the state from the start of this step.
					body.OldLinearVelocity = body.LinearVelocity;
					body.OldAngularVelocity = body.AngularVelocity;
					body.UpdateXYZPhysicsPositionVelocity( StepSize );
				}

				// The backend step runs after motors and body updates, and before vehicles, joint
				// breaking and collision dispatch, all of which see its results.
				OnSimulationStep();

				//auto update vehicles
				foreach( PhysicsVehicle vehicle in vehicles )
				{
					if( vehicle.EnableUpdate )
						vehicle.OnUpdate();
				}

				// Joint break handling and collision callbacks run with this flag set; removals
				// queued in the ToDelete lists are applied only after it is cleared.
				insideAfterSimulate = true;

				//update breakable joints
				foreach( Joint joint in joints )
				{
					// Only joints with a nonzero force or torque limit are checked, and joints
					// already Broken are skipped; A runs when OnUpdateBreakState returns true.
					if( joint.BreakMaxForce != 0 || joint.BreakMaxTorque != 0 )
					{
						if( !joint.Broken && joint.OnUpdateBreakState() )
							joint.A();
					}
				}

				// Events buffered during the step are dispatched to both bodies, and disposed
				// bodies or bodies whose IsCollisionEventHandled returns false are skipped.
				for( int n = 0; n < collisionEventCount; n++ )
				{
					CollisionEvent ev = collisionEvents[ n ];
					Body body1 = ev.ThisShape.Body;
					Body body2 = ev.OtherShape.Body;
					if( !body1.IsDisposed && body1.IsCollisionEventHandled() )
						body1.OnCollision( ref ev );
					// The shapes are swapped after body1 has been called, so body1 sees the
					// original order and body2 sees itself as ThisShape.
					if( !body2.IsDisposed && body2.IsCollisionEventHandled() )
					{
						Shape s = ev.thisShape;
						ev.thisShape = ev.otherShape;
						ev.otherShape = s;
						body2.OnCollision( ref ev );
					}
				}
				collisionEventCount = 0;

				// Every 200 steps a buffer grown past 1000 entries by a burst of contacts is
				// replaced with one of 256; for example, a buffer of 1024 drops back to 256 at the
				// next check.
				resizeCounter--;
				if( resizeCounter <= 0 )
				{
					resizeCounter = 200;

					if( collisionEvents.Length > 1000 )
						collisionEvents = new CollisionEvent[ 256 ];

					// Every slot is refilled with a fresh CollisionEvent so no entry keeps shapes
					// from earlier steps.
					for( int n = 0; n < collisionEvents.Length; n++ )
						collisionEvents[ n ] = new CollisionEvent();
				}

				insideAfterSimulate = false;

				// Removals happen here, after all foreach loops of the step, because removing from
				// a LinkedList during its enumeration would invalidate the enumerator. Motors go
				// first and bodies last.
				foreach( Motor motor in motorsToDelete )
					motors.Remove( motor.node );
				motorsToDelete.Clear();
				foreach( Joint joint in jointsToDelete )
					joints.Remove( joint.wJ );
				jointsToDelete.Clear();
				foreach( PhysicsVehicle vehicle in vehiclesToDelete )
					vehicles.Remove( vehicle.baseNode );
				vehiclesToDelete.Clear();
				foreach( Body body in bodiesToDelete )
					bodies.Remove( body.bodyNode );
				bodiesToDelete.Clear();

				//call PostStep
				if( postStep != null )
					postStep( this );

				// Only one StepSize is consumed per loop pass, so any remainder carries over to
				// the next Simulate call.
				stepSizeAccumulator -= StepSize;
			}
		}


		/// <summary>
		/// Gets a list of all objects of the physical scene.
		/// </summary>
		public System.Collections.Generic.ICollection<Body> Bodies
		{
			get { return _bodies; }
		}

		public ICollection<PhysicsVehicle> Vehicles
		{
			get { return _vehicles; }
		}

		public ICollection<Joint> Joints
		{
			get { return _joints; }
		}

		public ICollection<Motor> Motors
		{
			get { return _motors; }
		}

		public void DebugRender( DebugGeometry debugGeometry, bool renderStatic, bool renderDynamic,
			float timeInterpolate, float alpha, bool simpleGeometry, bool specialColorEnabled, ColorValue specialColor )
		{
			// When neither kind is requested, nothing is drawn, joints included.
			if( !renderStatic && !renderDynamic )
				return;

			foreach( Body body in Bodies )
			{
				// Static bodies draw only with renderStatic and dynamic ones only with
				// renderDynamic.
				if( ( body.Static && renderStatic ) || ( !body.Static && renderDynamic ) )
					body.DebugRender( debugGeometry, timeInterpolate, alpha, simpleGeometry, specialColorEnabled, specialColor );
			}

			// Joints are drawn only with renderDynamic, whatever renderStatic is.
			if( renderDynamic )
			{
				foreach( Joint joint in Joints )
					joint.DebugRender( debugGeometry, timeInterpolate, alpha, simpleGeometry, specialColorEnabled, specialColor );
			}
		}

		/// <summary>
		/// Gets or sets the time step to use in the simulation steps. 
		/// </summary>
		/// <remarks>
		/// <para>
		/// By default this value is set to the value of the <see cref="PhysicsWorld.StepSize"/> property of the <see cref="PhysicsWorld"/> class.
		/// </para>
		/// </remarks>
		public float StepSize
		{
			get { return stepSize; }
			set
			{
				// The backend is notified only when the value actually changes.
				if( stepSize == value )
					return;
				stepSize = value;
				OnSetStepSize();
			}
		}

		/// <summary>
		/// Gets or sets the maximum number of iterations of internal cycle of the physical scene per single simulation step.
		/// </summary>
		public int MaxIterationCount
		{
			get { return maxIterationCount; }
			set
			{
				if( maxIterationCount == value )
					return;
				maxIterationCount = value;
				OnSetMaxIterationCount();
			}
		}

		/// <summary>
		/// A full buffer doubles, for example from 256 to 512, and the existing entries are copied
		/// across, so no event in a step is dropped.
		/// </summary>
		protected void AddCollisionEvent( Shape thisShape, Shape otherShape,
			ref Vec3 position, ref Vec3 normal, float depth )
		{
			if( collisionEventCount == collisionEvents.Length )
			{
				CollisionEvent[] newArray = new CollisionEvent[ collisionEvents.Length * 2 ];
				for( int n = 0; n < collisionEventCount; n++ )
					newArray[ n ] = collisionEvents[ n ];
				collisionEvents = newArray;
			}

			collisionEvents[ collisionEventCount ] = new CollisionEvent(
				thisShape, otherShape, ref position, ref normal, depth );
			collisionEventCount++;
		}

		/// <summary>
		/// Lets subclasses ask before calling AddCollisionEvent whether a body wants collision
		/// callbacks at all.
		/// </summary>
		protected bool IsBodyCollisionEventHandled( Body body )
		{
			return body.IsCollisionEventHandled();
		}

		/// <summary>
		/// Computes the intersection between specified ray and physical scene.
		/// </summary>
		/// <param name="ray">Ray to test.</param>
		/// <param name="contactGroup">
		/// Contact group for result filtering. Only contacts with the same group will be added to the result. Use negative value to not filter the results. 
		/// </param>
		/// <returns>Information about ray's intersection, or <b>null</b> at no intersection.</returns>
		public RayCastResult RayCast( Ray ray, int contactGroup )
		{
			// Counted on every call, even when statistics logging is off.
			rayCasts++;

			if( RayVolumeCastsStatistics.Enable )
			{
				// The log list is created on first use and dropped again when Enable is set to
				// false.
				if( RayVolumeCastsStatistics.Data == null )
					RayVolumeCastsStatistics.data = new List<RayVolumeCastsStatisticsClass.Item>();
				RayVolumeCastsStatisticsClass.Item s = new RayVolumeCastsStatisticsClass.Item();
				s.type = RayVolumeCastsStatisticsClass.Item.Types.RayCast;
				s.ray = ray;
				RayVolumeCastsStatistics.Data.Add( s );
			}

			return OnRayCast( ray, contactGroup );
		}

		/// <summary>
		/// Computes the intersection between specified ray and physical scene.
		/// </summary>
		/// <param name="ray">Ray to test.</param>
		/// <param name="contactGroup">
		/// Contact group for result filtering. Only contacts with the same group will be added to the result. Use negative value to not filter the results. 
		/// </param>
		/// <returns>Array of information about ray's intersection. The array contains all intersected bodies.</returns>
		public RayCastResult[] RayCastPiercing( Ray ray, int contactGroup )
		{
			rayCasts++;

			if( RayVolumeCastsStatistics.Enable )
			{
				if( RayVolumeCastsStatistics.Data == null )
					RayVolumeCastsStatistics.data = new List<RayVolumeCastsStatisticsClass.Item>();
				RayVolumeCastsStatisticsClass.Item s = new RayVolumeCastsStatisticsClass.Item();
				// A piercing cast is logged with the same RayCast type as RayCast, so the two
				// kinds are not told apart in Data.
				s.type = RayVolumeCastsStatisticsClass.Item.Types.RayCast;
				s.ray = ray;
				RayVolumeCastsStatistics.Data.Add( s );
			}

			return OnRayCastPiercing( ray, contactGroup );
		}

		/// <summary>
		/// All four VolumeCast overloads share the volumeCasts counter and log the shape that
		/// matches their Item type.
		/// </summary>
		public Body[] VolumeCast( Bounds bounds, int contactGroup )
		{
			volumeCasts++;

			if( RayVolumeCastsStatistics.Enable )
			{
				if( RayVolumeCastsStatistics.Data == null )
					RayVolumeCastsStatistics.data = new List<RayVolumeCastsStatisticsClass.Item>();
				RayVolumeCastsStatisticsClass.Item s = new RayVolumeCastsStatisticsClass.Item();
				s.type = RayVolumeCastsStatisticsClass.Item.Types.VolumeCast_Bounds;
				s.bounds = bounds;
				RayVolumeCastsStatistics.Data.Add( s );
			}

			return OnVolumeCast( bounds, contactGroup );
		}

		public Body[] VolumeCast( Box box, int contactGroup )
		{
			volumeCasts++;

			if( RayVolumeCastsStatistics.Enable )
			{
				if( RayVolumeCastsStatistics.Data == null )
					RayVolumeCastsStatistics.data = new List<RayVolumeCastsStatisticsClass.Item>();
				RayVolumeCastsStatisticsClass.Item s = new RayVolumeCastsStatisticsClass.Item();
				s.type = RayVolumeCastsStatisticsClass.Item.Types.VolumeCast_Box;
				s.box = box;
				RayVolumeCastsStatistics.Data.Add( s );
			}

			return OnVolumeCast( box, contactGroup );
		}

		public Body[] VolumeCast( Sphere sphere, int contactGroup )
		{
			volumeCasts++;

			if( RayVolumeCastsStatistics.Enable )
			{
				if( RayVolumeCastsStatistics.Data == null )
					RayVolumeCastsStatistics.data = new List<RayVolumeCastsStatisticsClass.Item>();
				RayVolumeCastsStatisticsClass.Item s = new RayVolumeCastsStatisticsClass.Item();
				s.type = RayVolumeCastsStatisticsClass.Item.Types.VolumeCast_Sphere;
				s.sphere = sphere;
				RayVolumeCastsStatistics.Data.Add( s );
			}

			return OnVolumeCast( sphere, contactGroup );
		}

		public Body[] VolumeCast( Capsule capsule, int contactGroup )
		{
			volumeCasts++;

			if( RayVolumeCastsStatistics.Enable )
			{
				if( RayVolumeCastsStatistics.Data == null )
					RayVolumeCastsStatistics.data = new List<RayVolumeCastsStatisticsClass.Item>();
				RayVolumeCastsStatisticsClass.Item s = new RayVolumeCastsStatisticsClass.Item();
				s.type = RayVolumeCastsStatisticsClass.Item.Types.VolumeCast_Capsule;
				s.capsule = capsule;
				RayVolumeCastsStatistics.Data.Add( s );
			}

			return OnVolumeCast( capsule, contactGroup );
		}

		public Vec3 Gravity
		{
			get { return gravity; }
			set
			{
				// OnSetGravity runs only when the vector actually changes.
				if( gravity == value )
					return;
				gravity = value;
				OnSetGravity();
			}
		}

		public bool SpecialContactGroupsEnabled
		{
			get { return specialContactGroupsEnabled; }
			set
			{
				if( specialContactGroupsEnabled == value )
					return;
				specialContactGroupsEnabled = value;

				//update
				for( int group0 = 0; group0 < 32; group0++ )
				{
					for( int group1 = 0; group1 < 32; group1++ )
					{
						OnUpdateContactGroups( group0, group1, IsContactGroupsContactable( group0, group1 ) );
					}
				}
			}
		}

		/// <summary>
		/// Both rows are updated so the matrix stays symmetric; valid groups are 0 to 31.
		/// </summary>
		public void SetupSpecialContactGroups( int group0, int group1, bool makeContacts )
		{
			if( !specialContactGroupsEnabled )
				Log.Fatal( "PhysicsScene: SetupSpecialContactGroups: Special contact groups are not enabled." );
			if( group0 < 0 || group0 >= 32 )
				Log.Fatal( "PhysicsScene: SetupSpecialContactGroups: group0 < 0 || group0 >= 32." );
			if( group1 < 0 || group1 >= 32 )
				Log.Fatal( "PhysicsScene: SetupSpecialContactGroups: group1 < 0 || group1 >= 32." );

			// For group0 = 3 and group1 = 5 the flags are 0x8 and 0x20; enabling sets bit 5 in row
			// 3 and bit 3 in row 5.
			uint flag0 = ( uint )( 1 << group0 );
			uint flag1 = ( uint )( 1 << group1 );

			if( makeContacts )
			{
				specialContactGroups[ group0 ] |= flag1;
				specialContactGroups[ group1 ] |= flag0;
			}
			else
			{
				// XOR with all ones inverts the flag, so the AND below clears just that one bit
				// and keeps the others.
				uint all = 0xffffffff;
				uint flag0_not = flag0 ^ all;
				uint flag1_not = flag1 ^ all;
				specialContactGroups[ group0 ] &= flag1_not;
				specialContactGroups[ group1 ] &= flag0_not;
			}

			// Only this one pair is sent to the backend, not the whole matrix.
			OnUpdateContactGroups( group0, group1, makeContacts );
		}

		public void SetupSpecialContactGroup( int group, bool makeContacts )
		{
			if( !specialContactGroupsEnabled )
				Log.Fatal( "PhysicsScene: SetupSpecialContactGroups: Special contact groups are not enabled." );
			if( group < 0 || group >= 32 )
				Log.Fatal( "PhysicsScene: SetupSpecialContactGroups: group < 0 || group >= 32." );

			// Applies the setting between the group and all 32 groups, itself included when n
			// equals group.
			for( int n = 0; n < 32; n++ )
				SetupSpecialContactGroups( group, n, makeContacts );
		}

		public bool IsContactGroupsContactable( int group0, int group1 )
		{
			if( specialContactGroupsEnabled )
			{
				//use special mask
				uint flag1 = ( uint )( 1 << group1 );
				// Tests bit group1 of row group0; with a symmetric matrix the answer is the same
				// for both argument orders.
				return !( ( specialContactGroups[ group0 ] & flag1 ) == 0 );
			}
			else
			{
				//use global settings of the physics world
				return PhysicsWorld.Instance.IsContactGroupsContactable( group0, group1 );
			}
		}

		/// <summary>
		/// Gets contacts mask of the specified group.
		/// Which other groups have contacts with the specified group.
		/// </summary>
		/// <param name="group">Group of contacts.</param>
		/// <returns>Contacts mask of the specified group.</returns>
		protected uint GetContactGroupMask( int group )
		{
			// Bit n of the returned mask is set when the group makes contacts with group n.
			if( specialContactGroupsEnabled )
				return specialContactGroups[ group ];
			else
				return PhysicsWorld.Instance.GetContactGroupMask( group );
		}

		public Body CreateBody()
		{
			// Counted before the backend creates the body.
			createdBodies++;
			return OnCreateBody();
		}

		protected virtual PhysicsVehicle OnCreateVehicle( Body baseBody )
		{
			// The default creates no vehicle, so CreateVehicle returns null unless a subclass
			// overrides this.
			return null;
		}

		public PhysicsVehicle CreateVehicle( Body baseBody )
		{
			if( baseBody == null )
				Log.Fatal( "PhysicsScene: CreateVehicle: baseBody == null." );
			return OnCreateVehicle( baseBody );
		}

		public Joint CreateJointByType( Joint.Type jointType, Body body1, Body body2 )
		{
			// Both bodies must belong to this scene.
			if( body1.Scene != this )
				Log.Fatal( "PhysicsScene: CreateJointByType: body1.Scene != this." );
			if( body2.Scene != this )
				Log.Fatal( "PhysicsScene: CreateJointByType: body2.Scene != this." );

			// Joint types from _Custom1 upward need support from the world before the backend is
			// asked to create them.
			if( jointType >= Joint.Type._Custom1 && !PhysicsWorld.Instance.IsCustomJointImplemented( jointType ) )
				Log.Fatal( "PhysicsScene: CreateJointByType: Custom joint \"{0}\" is not supported.", jointType );

			return OnCreateJointByType( jointType, body1, body2 );
		}

		public HingeJoint CreateHingeJoint( Body body1, Body body2 )
		{
			// The cast throws InvalidCastException if the backend returns a joint of another class
			// for this type.
			return ( HingeJoint )CreateJointByType( Joint.Type.Hinge, body1, body2 );
		}

		public UniversalJoint CreateUniversalJoint( Body body1, Body body2 )
		{
			return ( UniversalJoint )CreateJointByType( Joint.Type.Universal, body1, body2 );
		}

		public Hinge2Joint CreateHinge2Joint( Body body1, Body body2 )
		{
			return ( Hinge2Joint )CreateJointByType( Joint.Type.Hinge2, body1, body2 );
		}

		public BallJoint CreateBallJoint( Body body1, Body body2 )
		{
			return ( BallJoint )CreateJointByType( Joint.Type.Ball, body1, body2 );
		}

		public SliderJoint CreateSliderJoint( Body body1, Body body2 )
		{
			return ( SliderJoint )CreateJointByType( Joint.Type.Slider, body1, body2 );
		}

		public FixedJoint CreateFixedJoint( Body body1, Body body2 )
		{
			return ( FixedJoint )CreateJointByType( Joint.Type.Fixed, body1, body2 );
		}

		public Joint CreateCustomJoint( Joint.Type jointType, Body body1, Body body2 )
		{
			return CreateJointByType( jointType, body1, body2 );
		}

		/// <summary>
		/// Create a gear motor.
		/// </summary>
		/// <param name="joint">The joint connected to the motor.</param>
		/// <param name="jointAxis">The axis of the joint.</param>
		/// <returns>An instance of <see cref="GearedMotor"/> class.</returns>
		public GearedMotor CreateGearedMotor( Joint joint, Joint.RotationAxis jointAxis )
		{
			// Only Body1 of the joint is checked against this scene.
			if( joint.Body1.Scene != this )
				Log.Fatal( "PhysicsScene: CreateAttractorMotor: joint.Body1.Scene != this." );
			return new GearedMotor( joint, jointAxis );
		}

		/// <summary>
		/// Create a servo motor.
		/// </summary>
		/// <param name="joint">The joint connected to the motor.</param>
		/// <param name="jointAxis">The axis of the joint.</param>
		/// <returns>An instance of <see cref="ServoMotor"/> class.</returns>
		public ServoMotor CreateServoMotor( Joint joint, Joint.RotationAxis jointAxis )
		{
			if( joint.Body1.Scene != this )
				Log.Fatal( "PhysicsScene: CreateAttractorMotor: joint.Body1.Scene != this." );
			return new ServoMotor( joint, jointAxis );
		}

		/// <summary>
		/// Create an attractor motor.
		/// </summary>
		/// <param name="body1">A body connected to the motor.</param>
		/// <param name="body2">Second body. Applied to this body is the reverse force of the motor.</param>
		/// <returns>An instance of <see cref="AttractorMotor"/> class.</returns>
		public AttractorMotor CreateAttractorMotor( Body body1, Body body2 )
		{
			if( body1.Scene != this )
				Log.Fatal( "PhysicsScene: CreateAttractorMotor: body1.Scene != this." );
			if( body2.Scene != this )
				Log.Fatal( "PhysicsScene: CreateAttractorMotor: body2.Scene != this." );
			return new AttractorMotor( body1, body2 );
		}

		/// <summary>
		/// Create a physics model.
		/// </summary>
		/// <returns>An instance of <see cref="PhysicsModel"/> class.</returns>
		public PhysicsModel CreatePhysicsModel()
		{
			// Each call creates a new, separate model bound to this scene.
			return new PhysicsModel( this );
		}


		public PhysicsModel LoadPhysicsModel( string fileName )
		{
			// Returns null when the manager cannot load the file. Otherwise the loaded data is
			// kept in modelDeclaration and copied into a new model, so every call returns a separate
			// instance.
			PhysicsModel data = PhysicsModelManager.Instance.Load( fileName );
			if( data == null )
				return null;

			PhysicsModel model = CreatePhysicsModel();
			model.modelDeclaration = data;
			model.InternalCopyDataFrom( data );
			return model;
		}

		/// <summary>
		/// All counters are cumulative since the scene was created; none are reset here.
		/// </summary>
		public void GetStatistics( out long rayCasts, out long volumeCasts, out long createdBodies, out long pushedToWorldBodies )
		{
			rayCasts = this.rayCasts;
			volumeCasts = this.volumeCasts;
			createdBodies = this.createdBodies;
			pushedToWorldBodies = this.pushedToWorldBodies;
		}

		protected virtual void OnUpdateEnableDebugVisualization()
		{
		}

		/// <summary>
		/// The backend is notified through OnUpdateEnableDebugVisualization only when the value
		/// changes.
		/// </summary>
		public bool _EnableDebugVisualization
		{
			get { return enableDebugVisualization; }
			set
			{
				if( enableDebugVisualization == value )
					return;
				enableDebugVisualization = value;
				OnUpdateEnableDebugVisualization();
			}
		}

		protected virtual Line[] OnGetDebugVisualizationData()
		{
			return null;
		}

		public Line[] _GetDebugVisualizationData()
		{
			// The data may be requested only while debug visualization is on; the base
			// implementation returns null.
			if( !_EnableDebugVisualization )
				Log.Fatal( "PhysicsScene: _GetDebugVisualizationData: _EnableDebugVisualization property is not enabled." );
			return OnGetDebugVisualizationData();
		}

		public RayVolumeCastsStatisticsClass RayVolumeCastsStatistics
		{
			get { return rayVolumeCastsStatisticsClass; }
		}

		/// <summary>
		/// Shared by every cast method of the scene, and Data is null whenever Enable is false.
		/// </summary>
		public class RayVolumeCastsStatisticsClass
		{
			internal bool enable;
			internal List<Item> data;

			///////////////////////////////////////////

			public RayVolumeCastsStatisticsClass()
			{
			}

			public bool Enable
			{
				get { return enable; }
				set
				{
					// Turning logging off discards all recorded items; turning it on starts with
					// no list until the next cast.
					enable = value;
					if( !enable )
						data = null;
				}
			}

			public List<Item> Data
			{
				get { return data; }
			}

			/// <summary>
			/// Empties the list but keeps it, so logging continues into the same list.
			/// </summary>
			public void Clear()
			{
				if( data != null )
					data.Clear();
			}

			///////////////////////////////////////////

			public struct Item
			{
				/// <summary>
				/// Only the field matching type is filled in; the other shape fields keep their
				/// default values.
				/// </summary>
				internal Types type;
				internal Ray ray;
				internal Bounds bounds;
				internal Box box;
				internal Sphere sphere;
				internal Capsule capsule;

				///////////////////////////////////////////

				public enum Types
				{
					RayCast,
					VolumeCast_Bounds,
					VolumeCast_Box,
					VolumeCast_Sphere,
					VolumeCast_Capsule,
				}

				///////////////////////////////////////////

				public Types Type
				{
					get { return type; }
				}

				public Ray Ray
				{
					get { return ray; }
				}

				public Bounds Bounds
				{
					get { return bounds; }
				}

				public Box Box
				{
					get { return box; }
				}

				public Sphere Sphere
				{
					get { return sphere; }
				}

				public Capsule Capsule
				{
					get { return capsule; }
				}
			}
		}
	}
}
