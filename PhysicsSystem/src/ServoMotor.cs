/*
 * Drives one rotational axis of a joint toward a target angle by applying a full-strength torque
 * in one direction or the other on each update. The constructor registers the motor with its joint
 * and Dispose unregisters it. The settings are clamped to be non-negative and can be copied from
 * another motor, loaded from text blocks and saved to them. OnUpdate does nothing while the joint
 * is unstable or broken, or after an axis read has failed. OnUpdatePushedToWorld clears that
 * failure flag so the motor can try again.
 */
using System;
using System.ComponentModel;
using System.Drawing.Design;
using Engine.FileSystem;
using Engine.MathEx;
using Engine.Utils;

namespace Engine.PhysicsSystem
{
	/// <summary>
	/// Class defining a servo motor.
	/// </summary>
	public sealed class ServoMotor : Motor
	{
		/// <summary>
		/// Set once by the constructor and cleared to null by Dispose, so OnUpdate relies on the
		/// motor not being updated after disposal.
		/// </summary>
		Joint joint;
		Joint.RotationAxis jointAxis;

		Degree desiredAngle;
		/// <summary>
		/// These initial values match the DefaultValue attributes on the matching properties.
		/// </summary>
		float maxTorque = 100.0f;
		float thresholdAcceleration = 1.0f;
		Degree maxVelocity = new Degree( 100000.0f );
		bool applyForceToBody1 = true;
		bool applyForceToBody2 = true;

		/// <summary>
		/// Set when the axis reports float.MinValue for its velocity or angle, so the warning is
		/// logged once and OnUpdate stops working until OnUpdatePushedToWorld clears it.
		/// </summary>
		bool personalWarningGetVelocityFailed;

		internal ServoMotor( Joint joint, Joint.RotationAxis jointAxis )
			: base( joint.Scene, Type.Servo )
		{
			this.joint = joint;
			this.jointAxis = jointAxis;

			// The joint keeps track of this motor until Dispose removes it again.
			joint._AddRelatedMotorInternal( this );
		}

		public override void Dispose()
		{
			// The null check means a second Dispose call skips unregistering and only runs the
			// base disposal.
			if( joint != null )
			{
				joint._RemoveRelatedMotorInternal( this );
				joint = null;
				jointAxis = null;
			}
			base.Dispose();
		}

		[LocalizedDescription( "Specifies what joint this geared motor is attached to.", "PhysicsSystem" )]
		[LocalizedDisplayName( "Joint", "PhysicsSystem" )]
		[LocalizedCategory( "General", "PhysicsSystem" )]
		public Joint Joint
		{
			get { return joint; }
		}

		[LocalizedDisplayName( "JointAxis", "PhysicsSystem" )]
		[LocalizedDescription( "Specifies what rotational axis of the joint this motor operates on.", "PhysicsSystem" )]
		[LocalizedCategory( "General", "PhysicsSystem" )]
		public Joint.RotationAxis JointAxis
		{
			get { return jointAxis; }
		}

		[LocalizedDisplayName( "DesiredAngle", "PhysicsSystem" )]
		[LocalizedCategory( "Servo", "PhysicsSystem" )]
		[Editor( typeof( SingleValueEditor ), typeof( UITypeEditor ) )]
		[EditorLimitsRange( -180, 180 )]
		[DefaultValue( typeof( Degree ), "0" )]
		[LocalizedDescription( "Desired fixed angle that the servo motor will rotate on.", "PhysicsSystem" )]
		public Degree DesiredAngle
		{
			get { return desiredAngle; }
			set { desiredAngle = value; }
		}

		[LocalizedDescription( "Specifies maximum torque speed of the motor.", "PhysicsSystem" )]
		[LocalizedCategory( "Servo", "PhysicsSystem" )]
		[LocalizedDisplayName( "MaxTorque", "PhysicsSystem" )]
		[DefaultValue( 100.0f )]
		public float MaxTorque
		{
			get { return maxTorque; }
			set
			{
				// Negative input becomes 0, and a torque of 0 makes OnUpdate skip all work.
				if( value < 0 )
					value = 0;
				maxTorque = value;
			}
		}

		[LocalizedCategory( "Servo", "PhysicsSystem" )]
		[DefaultValue( 1.0f )]
		[LocalizedDisplayName( "ThresholdAcceleration", "PhysicsSystem" )]
		[LocalizedDescription( "Specifies acceleration limit when need decrease the velocity.", "PhysicsSystem" )]
		public float ThresholdAcceleration
		{
			get { return thresholdAcceleration; }
			set
			{
				// Zero is accepted here, but OnUpdate replaces it with a tiny value before
				// dividing by it.
				if( value < 0 )
					value = 0;
				thresholdAcceleration = value;
			}
		}

		[LocalizedDescription( "Specifies maximum speed of the motor.", "PhysicsSystem" )]
		[DefaultValue( typeof( Degree ), "100000" )]
		[LocalizedCategory( "Servo", "PhysicsSystem" )]
		[LocalizedDisplayName( "MaxVelocity", "PhysicsSystem" )]
		public Degree MaxVelocity
		{
			get { return maxVelocity; }
			set
			{
				// Negative limits are clamped to zero, which makes any non-zero velocity count as
				// over the limit.
				if( value < 0 )
					value = 0;
				maxVelocity = value;
			}
		}

		[LocalizedDisplayName( "ApplyForceToBody1", "PhysicsSystem" )]
		[LocalizedCategory( "General", "PhysicsSystem" )]
		[LocalizedDescription( "Specifies if the force should be applied to the first body.", "PhysicsSystem" )]
		[DefaultValue( true )]
		public bool ApplyForceToBody1
		{
			get { return applyForceToBody1; }
			set { applyForceToBody1 = value; }
		}

		[DefaultValue( true )]
		[LocalizedDescription( "Specifies if the force should be applied to the second body.", "PhysicsSystem" )]
		[LocalizedDisplayName( "ApplyForceToBody2", "PhysicsSystem" )]
		[LocalizedCategory( "General", "PhysicsSystem" )]
		public bool ApplyForceToBody2
		{
			get { return applyForceToBody2; }
			set { applyForceToBody2 = value; }
		}

		public override string ToString()
		{
			string str = ToolsLocalization.Translate( "PhysicsSystem", "Servo motor" );
			if( !string.IsNullOrEmpty( Name ) )
				str += ": " + Name;
			return str;
		}

		protected internal override void OnCopyDataFrom( Motor source )
		{
			base.OnCopyDataFrom( source );

			ServoMotor s = (ServoMotor)source;
			// The values go through the setters, so the clamping is applied again to the copied
			// values.
			DesiredAngle = s.desiredAngle;
			MaxTorque = s.MaxTorque;
			ThresholdAcceleration = s.ThresholdAcceleration;
			MaxVelocity = s.MaxVelocity;
			ApplyForceToBody1 = s.ApplyForceToBody1;
			ApplyForceToBody2 = s.ApplyForceToBody2;
		}

		protected internal override bool OnLoad( TextBlock block, string modelFileName )
		{
			// If the base load fails, none of this motor's attributes are read.
			if( !base.OnLoad( block, modelFileName ) )
				return false;

			// An attribute that is missing leaves the current value unchanged, whether that is a
			// default or an earlier value.
			if( block.IsAttributeExist( "desiredAngle" ) )
				DesiredAngle = Degree.Parse( block.GetAttribute( "desiredAngle" ) );
			if( block.IsAttributeExist( "maxTorque" ) )
				MaxTorque = float.Parse( block.GetAttribute( "maxTorque" ) );
			if( block.IsAttributeExist( "thresholdAcceleration" ) )
				ThresholdAcceleration = float.Parse( block.GetAttribute( "thresholdAcceleration" ) );
			if( block.IsAttributeExist( "maxVelocity" ) )
				MaxVelocity = Degree.Parse( block.GetAttribute( "maxVelocity" ) );
			if( block.IsAttributeExist( "applyForceToBody1" ) )
				ApplyForceToBody1 = bool.Parse( block.GetAttribute( "applyForceToBody1" ) );
			if( block.IsAttributeExist( "applyForceToBody2" ) )
				ApplyForceToBody2 = bool.Parse( block.GetAttribute( "applyForceToBody2" ) );

			return true;
		}

		protected internal override void OnSave( TextBlock block )
		{
			base.OnSave( block );

			// The desired angle and the two body flags are written only when they differ from
			// their defaults. Torque, threshold and velocity are always written.
			if( DesiredAngle != 0 )
				block.SetAttribute( "desiredAngle", DesiredAngle.ToString() );
			block.SetAttribute( "maxTorque", MaxTorque.ToString() );
			block.SetAttribute( "thresholdAcceleration", ThresholdAcceleration.ToString() );
			block.SetAttribute( "maxVelocity", MaxVelocity.ToString() );
			if( !ApplyForceToBody1 )
				block.SetAttribute( "applyForceToBody1", ApplyForceToBody1.ToString() );
			if( !ApplyForceToBody2 )
				block.SetAttribute( "applyForceToBody2", ApplyForceToBody2.ToString() );
		}

		/// <summary>
		/// Reads the same attributes as OnLoad, with the same rule that a missing attribute leaves
		/// the value unchanged.
		/// </summary>
		protected internal override void OnLoadWorldSerialization( TextBlock block )
		{
			base.OnLoadWorldSerialization( block );

			if( block.IsAttributeExist( "desiredAngle" ) )
				DesiredAngle = Degree.Parse( block.GetAttribute( "desiredAngle" ) );
			if( block.IsAttributeExist( "maxTorque" ) )
				MaxTorque = float.Parse( block.GetAttribute( "maxTorque" ) );
			if( block.IsAttributeExist( "thresholdAcceleration" ) )
				ThresholdAcceleration = float.Parse( block.GetAttribute( "thresholdAcceleration" ) );
			if( block.IsAttributeExist( "maxVelocity" ) )
				MaxVelocity = Degree.Parse( block.GetAttribute( "maxVelocity" ) );
			if( block.IsAttributeExist( "applyForceToBody1" ) )
				ApplyForceToBody1 = bool.Parse( block.GetAttribute( "applyForceToBody1" ) );
			if( block.IsAttributeExist( "applyForceToBody2" ) )
				ApplyForceToBody2 = bool.Parse( block.GetAttribute( "applyForceToBody2" ) );
		}

		protected internal override void OnSaveWorldSerialization( Motor motorDeclaration,
			TextBlock block )
		{
			base.OnSaveWorldSerialization( motorDeclaration, block );

			ServoMotor declaration = (ServoMotor)motorDeclaration;

			// Only the angle is compared against the declaration. The body flags are written
			// whenever they are false, whatever the declaration holds.
			if( DesiredAngle != declaration.DesiredAngle )
				block.SetAttribute( "desiredAngle", DesiredAngle.ToString() );
			block.SetAttribute( "maxTorque", MaxTorque.ToString() );
			block.SetAttribute( "thresholdAcceleration", ThresholdAcceleration.ToString() );
			block.SetAttribute( "maxVelocity", MaxVelocity.ToString() );
			if( !ApplyForceToBody1 )
				block.SetAttribute( "applyForceToBody1", ApplyForceToBody1.ToString() );
			if( !ApplyForceToBody2 )
				block.SetAttribute( "applyForceToBody2", ApplyForceToBody2.ToString() );
		}

		protected override void OnUpdatePushedToWorld()
		{
			// Clearing the flag lets OnUpdate query the axis again after the world state has been
			// pushed.
			personalWarningGetVelocityFailed = false;
		}

		protected internal override void OnUpdate()
		{
			base.OnUpdate();

			//check joint broken
			if( !Joint.IsStability() || Joint.Broken )
				return;

			if( personalWarningGetVelocityFailed )
				return;

			// With zero torque there is nothing to apply, so the whole control step is skipped.
			if( maxTorque != 0 )
			{
				Radian desiredAngleInRadians = desiredAngle.InRadians();
				Radian velocity = JointAxis.GetVelocity();
				Radian currentAngle = JointAxis.GetAngle();

				// float.MinValue is treated as the axis being unable to report its state for this
				// joint type.
				if( velocity == float.MinValue || currentAngle == float.MinValue )
				{
					Log.Warning( "ServoMotor: The motor doesn't work with {0} joints when connected " +
						"to axis {1} on {2}.", Joint.JointType.ToString(),
						Joint.GetAxisIndex( JointAxis ), PhysicsWorld.Instance.DriverName );
					personalWarningGetVelocityFailed = true;
					return;
				}

				// Dead zone: torque is applied only while the speed is above 0.01 rad per unit of
				// time or the angle error is above 0.001 rad.
				if( Math.Abs( velocity ) > 0.01f || Math.Abs( currentAngle - desiredAngleInRadians ) > 0.001f )
				{
					float torque;

					// Above the speed limit, the torque opposes the motion no matter where the
					// target is.
					if( velocity > maxVelocity.InRadians() )
					{
						torque = -maxTorque;
					}
					else if( velocity < -maxVelocity.InRadians() )
					{
						torque = maxTorque;
					}
					else
					{
						float angularAcceleration = thresholdAcceleration;
						// This prevents the braking-distance formula below from dividing by zero.
						if( angularAcceleration == 0.0f )
						{
							//set default magic value (for instance, for a biped)
							angularAcceleration = 0.000001f;
						}

						// The angle covered while slowing to rest at constant deceleration is
						// v²/(2a). For example, v = 2 and a = 1 give 2 rad.
						float brakingRotation = Math.Abs( ( 0 - velocity * velocity ) /
							( 2 * angularAcceleration ) );
						// This predicts where the axis would stop if it started braking now.
						Radian destinationAngle = currentAngle;
						if( velocity > Radian.Zero )
							destinationAngle += brakingRotation;
						else
							destinationAngle -= brakingRotation;

						//the joint has no limits
						if( JointAxis.LimitsEnabled == false )
						{
							// If stopping would take more than half a turn, the motor simply
							// brakes against the motion.
							if( brakingRotation > (float)Math.PI )
							{
								if( velocity > Radian.Zero )
									torque = -maxTorque;
								else
									torque = maxTorque;
							}
							else
							{
								// Wraps the predicted stop into (desired−2π, desired], and angle0
								// is the same point one turn higher. For example, with desired 0
								// and a stop at 5, this gives about −1.28 and 5. The lower one is
								// closer, so the torque is +maxTorque.
								Radian angleInPi2 = destinationAngle;
								while( angleInPi2 > desiredAngleInRadians )
									angleInPi2 -= (float)Math.PI * 2;
								while( angleInPi2 + (float)Math.PI * 2 < desiredAngleInRadians )
									angleInPi2 += (float)Math.PI * 2;

								float angle0 = angleInPi2 + (float)Math.PI * 2;
								float delta0 = Math.Abs( angleInPi2 - desiredAngleInRadians );
								float delta1 = Math.Abs( (Radian)angle0 - desiredAngleInRadians );

								if( delta0 < delta1 )
								{
									destinationAngle = angleInPi2;
									while( destinationAngle > desiredAngleInRadians )
										destinationAngle -= (float)Math.PI * 2;
								}
								else
								{
									destinationAngle = angle0;
									while( destinationAngle < desiredAngleInRadians )
										destinationAngle += (float)Math.PI * 2;
								}

								// A stop past the target gets negative torque, and a stop short of
								// it gets positive torque.
								if( destinationAngle > desiredAngleInRadians )
									torque = -maxTorque;
								else
									torque = maxTorque;
							}
						}
						else
						{
							// With limits enabled the angle is not wrapped, and the predicted stop
							// is compared with the target directly.
							if( destinationAngle > desiredAngleInRadians )
								torque = -maxTorque;
							else
								torque = maxTorque;
						}
					}

					if( torque != 0 )
					{
						// The torque acts along the axis direction and is scaled by the step size.
						// Each body's share is then multiplied by its own mass. Body1 receives −t
						// and Body2 receives +t, so the two bodies are turned in opposite
						// directions.
						Vec3 t = JointAxis.Direction * torque * Scene.StepSize;

						if( ApplyForceToBody1 )
							Joint.Body1.AddForce( ForceType.GlobalTorque, 0, -t * Joint.Body1.Mass, Vec3.Zero );
						if( ApplyForceToBody2 )
							Joint.Body2.AddForce( ForceType.GlobalTorque, 0, t * Joint.Body2.Mass, Vec3.Zero );
					}
				}
			}
		}
	}
}
