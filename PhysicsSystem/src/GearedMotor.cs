using System;
using System.ComponentModel;
using Engine.FileSystem;
using Engine.MathEx;
using Engine.Utils;

namespace Engine.PhysicsSystem
{
	/// <summary>
	/// A motor that turns a joint's rotation axis at a desired speed, with at most MaxTorque, as a
	/// motor behind a gearbox does.
	/// </summary>
	public sealed class GearedMotor : Motor
	{
		Joint joint;
		Joint.RotationAxis jointAxis;

		Degree desiredVelocity;
		float maxTorque = 100.0f;

		/// <summary>
		/// Set on the first failed velocity read so the warning is logged once and the motor stays
		/// idle; cleared when pushed to the world again.
		/// </summary>
		bool personalWarningGetVelocityFailed;

		internal GearedMotor( Joint joint, Joint.RotationAxis jointAxis )
			: base( joint.Scene, Type.Geared )
		{
			this.joint = joint;
			this.jointAxis = jointAxis;
			// Dispose undoes this registration.
			joint._AddRelatedMotorInternal( this );
		}

		public override void Dispose()
		{
			// joint is cleared below, so the removal runs at most once.
			if( joint != null )
			{
				joint._RemoveRelatedMotorInternal( this );
				joint = null;
				jointAxis = null;
			}
			base.Dispose();
		}

		[LocalizedDisplayName( "Joint", "PhysicsSystem" )]
		[LocalizedCategory( "General", "PhysicsSystem" )]
		public Joint Joint
		{
			get { return joint; }
		}

		[LocalizedDisplayName( "JointAxis", "PhysicsSystem" )]
		[LocalizedCategory( "General", "PhysicsSystem" )]
		public Joint.RotationAxis JointAxis
		{
			get { return jointAxis; }
		}

		/// <summary>
		/// The speed of the axis the motor drives to, in degrees per second.
		/// </summary>
		[LocalizedDisplayName( "DesiredVelocity", "PhysicsSystem" )]
		[LocalizedCategory( "Geared", "PhysicsSystem" )]
		[DefaultValue( typeof( Degree ), "0" )]
		public Degree DesiredVelocity
		{
			get { return desiredVelocity; }
			set { desiredVelocity = value; }
		}

		[LocalizedDisplayName( "MaxTorque", "PhysicsSystem" )]
		[LocalizedCategory( "Geared", "PhysicsSystem" )]
		[DefaultValue( 100.0f )]
		public float MaxTorque
		{
			get { return maxTorque; }
			// Negative values become 0, and 0 makes OnUpdate apply nothing.
			set { maxTorque = value < 0 ? 0 : value; }
		}

		public override string ToString()
		{
			string str = ToolsLocalization.Translate( "PhysicsSystem", "Geared motor" );
			if( !string.IsNullOrEmpty( Name ) )
				str += ": " + Name;
			return str;
		}

		protected internal override void OnCopyDataFrom( Motor source )
		{
			base.OnCopyDataFrom( source );
			GearedMotor s = (GearedMotor)source;
			DesiredVelocity = s.desiredVelocity;
			MaxTorque = s.maxTorque;
		}

		protected internal override bool OnLoad( TextBlock block, string modelFileName )
		{
			if( !base.OnLoad( block, modelFileName ) )
				return false;
			LoadValues( block );
			return true;
		}

		protected internal override void OnSave( TextBlock block )
		{
			base.OnSave( block );
			// desiredVelocity is written only when non-zero, matching its default; maxTorque is
			// always written.
			if( DesiredVelocity != 0 )
				block.SetAttribute( "desiredVelocity", DesiredVelocity.ToString() );
			block.SetAttribute( "maxTorque", MaxTorque.ToString() );
		}

		protected internal override void OnLoadWorldSerialization( TextBlock block )
		{
			base.OnLoadWorldSerialization( block );
			LoadValues( block );
		}

		void LoadValues( TextBlock block )
		{
			if( block.IsAttributeExist( "desiredVelocity" ) )
				DesiredVelocity = Degree.Parse( block.GetAttribute( "desiredVelocity" ) );
			if( block.IsAttributeExist( "maxTorque" ) )
				MaxTorque = float.Parse( block.GetAttribute( "maxTorque" ) );
		}

		protected internal override void OnSaveWorldSerialization( Motor motorDeclaration, TextBlock block )
		{
			base.OnSaveWorldSerialization( motorDeclaration, block );
			GearedMotor declaration = (GearedMotor)motorDeclaration;
			// Only values that differ from the declaration are written.
			if( DesiredVelocity != declaration.DesiredVelocity )
				block.SetAttribute( "desiredVelocity", DesiredVelocity.ToString() );
			if( MaxTorque != declaration.MaxTorque )
				block.SetAttribute( "maxTorque", MaxTorque.ToString() );
		}

		protected override void OnUpdatePushedToWorld()
		{
			personalWarningGetVelocityFailed = false;
		}

		/// <summary>
		/// Applies MaxTorque towards the desired speed, on the two bodies with opposite signs, like
		/// the servo motor; within 0.01 rad/s of it no torque is applied.
		/// </summary>
		protected internal override void OnUpdate()
		{
			base.OnUpdate();

			// Applies nothing while the joint is broken, after a failed velocity read, or with
			// zero torque.
			if( !Joint.IsStability() || Joint.Broken || personalWarningGetVelocityFailed || maxTorque == 0 )
				return;

			Radian velocity = JointAxis.GetVelocity();
			// float.MinValue from GetVelocity is treated as a joint type this driver cannot
			// report.
			if( velocity == float.MinValue )
			{
				Log.Warning( "GearedMotor: The motor doesn't work with {0} joints on {1}.", Joint.JointType, PhysicsWorld.Instance.DriverName );
				personalWarningGetVelocityFailed = true;
				return;
			}

			// Example: 90 degrees is about 1.571 rad; at 1.0 rad/s the difference is 0.571, so the
			// full +maxTorque is applied. Torque is always full or none.
			float difference = desiredVelocity.InRadians() - velocity;
			if( Math.Abs( difference ) <= 0.01f )
				return;

			// Example: maxTorque 100 and Scene.StepSize 0.01 give t of length 1 along a unit
			// Direction, before each body's mass is applied.
			Vec3 t = JointAxis.Direction * ( difference > 0 ? maxTorque : -maxTorque ) * Scene.StepSize;
			Joint.Body1.AddForce( ForceType.GlobalTorque, 0, -t * Joint.Body1.Mass, Vec3.Zero );
			Joint.Body2.AddForce( ForceType.GlobalTorque, 0, t * Joint.Body2.Mass, Vec3.Zero );
		}
	}
}
