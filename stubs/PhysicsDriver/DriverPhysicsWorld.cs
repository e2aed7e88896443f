// Stand-in for the engine's physics driver plug-in (the library behind Engine.PhysicsSystem): the
// engine is the host program and is not rebuilt. It implements the abstract members plainly: each
// step the forces added to a dynamic body and the scene's gravity change its velocities, and the
// velocities move it. There are no contacts, joints hold nothing (a joint breaks when a force or
// torque above its limit reaches one of its bodies in a step), and ray and volume casts find nothing.
using System;
using Engine;
using Engine.MathEx;
using Engine.PhysicsSystem;

namespace PhysicsDriver
{
	public class DriverPhysicsWorld : PhysicsWorld
	{
		public override string DriverName { get { return "Physics driver stand-in"; } }

		protected override PhysicsScene OnCreateScene( string description ) { return new DriverPhysicsScene( description ); }
	}

	public class DriverPhysicsScene : PhysicsScene
	{
		public DriverPhysicsScene( string description ) : base( description ) { }

		/// <summary>Moves each dynamic, awake body by its velocities over the step.</summary>
		protected override void OnSimulationStep()
		{
			foreach( Body body in Bodies )
			{
				if( body.Static || body.Sleeping )
					continue;
				body.Position += body.LinearVelocity * StepSize;
				Vec3 axis = body.AngularVelocity;
				float angle = axis.Normalize() * StepSize;
				if( angle != 0 )
					body.Rotation = ( new Quat( axis * MathFunctions.Sin( angle * .5f ), MathFunctions.Cos( angle * .5f ) ) * body.Rotation ).GetNormalize();
			}
		}

		protected override void OnSetStepSize() { }
		protected override void OnSetMaxIterationCount() { }
		protected override void OnSetGravity() { }
		protected override void OnUpdateContactGroups( int group0, int group1, bool makeContacts ) { }

		protected override RayCastResult OnRayCast( Ray ray, int contactGroup ) { return null; }
		protected override RayCastResult[] OnRayCastPiercing( Ray ray, int contactGroup ) { return new RayCastResult[ 0 ]; }
		protected override Body[] OnVolumeCast( Bounds bounds, int contactGroup ) { return new Body[ 0 ]; }
		protected override Body[] OnVolumeCast( Box box, int contactGroup ) { return new Body[ 0 ]; }
		protected override Body[] OnVolumeCast( Sphere sphere, int contactGroup ) { return new Body[ 0 ]; }
		protected override Body[] OnVolumeCast( Capsule capsule, int contactGroup ) { return new Body[ 0 ]; }

		protected override Body OnCreateBody() { return new DriverBody( this ); }

		protected override Joint OnCreateJointByType( Joint.Type jointType, Body body1, Body body2 )
		{
			switch( jointType )
			{
			case Joint.Type.Hinge: return new DriverHingeJoint( body1, body2 );
			case Joint.Type.Universal: return new DriverUniversalJoint( body1, body2 );
			case Joint.Type.Ball: return new DriverBallJoint( body1, body2 );
			case Joint.Type.Slider: return new DriverSliderJoint( body1, body2 );
			case Joint.Type.Hinge2: return new DriverHinge2Joint( body1, body2 );
			case Joint.Type.Fixed: return new DriverFixedJoint( body1, body2 );
			}
			Log.Fatal( "DriverPhysicsScene: Joint type \"{0}\" is not supported.", jointType );
			return null;
		}

		protected override PhysicsVehicle OnCreateVehicle( Body baseBody ) { return new DriverVehicle( this, baseBody ); }
	}

	public class DriverBody : Body
	{
		Vec3 force, torque;

		public DriverBody( PhysicsScene scene ) : base( scene ) { }

		/// <summary>The size of the force and of the torque applied in the last step.</summary>
		public float StepForce { get; private set; }
		public float StepTorque { get; private set; }

		public override void AddForce( ForceType type, float time, Vec3 vector, Vec3 pos )
		{
			bool local = type == ForceType.Local || type == ForceType.LocalTorque || type == ForceType.LocalAtLocalPos || type == ForceType.LocalAtGlobalPos;
			Vec3 v = local ? Rotation * vector : vector;
			if( type == ForceType.LocalTorque || type == ForceType.GlobalTorque )
			{
				torque += v;
				return;
			}
			force += v;
			if( type == ForceType.LocalAtLocalPos || type == ForceType.GlobalAtLocalPos )
				torque += Vec3.Cross( Rotation * pos, v );
			else if( type == ForceType.LocalAtGlobalPos || type == ForceType.GlobalAtGlobalPos )
				torque += Vec3.Cross( pos - Position, v );
		}

		/// <summary>Turns the step's forces and gravity into velocity (the mass standing for the inertia too).</summary>
		protected override void UpdateXYZPhysicsPositionVelocity( float stepSize )
		{
			StepForce = force.Length();
			StepTorque = torque.Length();
			if( !Static && !Sleeping && Mass > 0 )
			{
				LinearVelocity += ( force / Mass + Scene.Gravity ) * stepSize;
				AngularVelocity += torque / Mass * stepSize;
			}
			force = Vec3.Zero;
			torque = Vec3.Zero;
		}

		protected override void OnUpdatePushedToWorld() { }
		protected override void OnShapeSetMaterialProperty( Shape shape ) { }
		protected override void OnShapeSetContactGroup( Shape shape ) { }
	}
}
