// Stand-in for the engine's physics driver plug-in: its joints, axes and vehicle (see DriverPhysicsWorld.cs).
using System;
using Engine.MathEx;
using Engine.PhysicsSystem;

namespace PhysicsDriver
{
	public class DriverRotationAxis : Joint.RotationAxis
	{
		/// <summary>How far Body2 has turned against Body1 about the axis, in -pi..pi.</summary>
		public override Radian GetAngle()
		{
			Quat relative = Joint.Body2.Rotation * Joint.Body1.Rotation.GetInverse();
			float angle = 2 * MathFunctions.ATan( Vec3.Dot( new Vec3( relative.X, relative.Y, relative.Z ), Direction ), relative.W );
			return angle > MathFunctions.PI ? angle - 2 * MathFunctions.PI : angle < -MathFunctions.PI ? angle + 2 * MathFunctions.PI : angle;
		}
	}

	public class DriverTranslationAxis : Joint.TranslationAxis { }

	static class DriverJoint
	{
		public static bool IsBreaking( Joint joint )
		{
			DriverBody body1 = (DriverBody)joint.Body1, body2 = (DriverBody)joint.Body2;
			return ( joint.BreakMaxForce != 0 && Math.Max( body1.StepForce, body2.StepForce ) > joint.BreakMaxForce ) ||
				( joint.BreakMaxTorque != 0 && Math.Max( body1.StepTorque, body2.StepTorque ) > joint.BreakMaxTorque );
		}
	}

	public class DriverHingeJoint : HingeJoint
	{
		public DriverHingeJoint( Body body1, Body body2 ) : base( body1, body2, new DriverRotationAxis() ) { }
		public override bool IsStability() { return true; }
		protected override void OnSetBroken() { }
		protected override void OnUpdatePushedToWorld() { }
		protected override bool OnUpdateBreakState() { return DriverJoint.IsBreaking( this ); }
	}

	public class DriverUniversalJoint : UniversalJoint
	{
		public DriverUniversalJoint( Body body1, Body body2 ) : base( body1, body2, new DriverRotationAxis(), new DriverRotationAxis() ) { }
		public override bool IsStability() { return true; }
		protected override void OnSetBroken() { }
		protected override void OnUpdatePushedToWorld() { }
		protected override bool OnUpdateBreakState() { return DriverJoint.IsBreaking( this ); }
	}

	public class DriverHinge2Joint : Hinge2Joint
	{
		public DriverHinge2Joint( Body body1, Body body2 ) : base( body1, body2, new DriverRotationAxis(), new DriverRotationAxis() ) { }
		public override bool IsStability() { return true; }
		protected override void OnSetBroken() { }
		protected override void OnUpdatePushedToWorld() { }
		protected override bool OnUpdateBreakState() { return DriverJoint.IsBreaking( this ); }
	}

	public class DriverBallJoint : BallJoint
	{
		public DriverBallJoint( Body body1, Body body2 ) : base( body1, body2, new DriverRotationAxis(), new DriverRotationAxis(), new DriverRotationAxis() ) { }
		public override bool IsStability() { return true; }
		protected override void OnSetBroken() { }
		protected override void OnUpdatePushedToWorld() { }
		protected override bool OnUpdateBreakState() { return DriverJoint.IsBreaking( this ); }
	}

	public class DriverSliderJoint : SliderJoint
	{
		public DriverSliderJoint( Body body1, Body body2 ) : base( body1, body2, new DriverTranslationAxis() ) { }
		protected override void OnSetBroken() { }
		protected override void OnUpdatePushedToWorld() { }
		protected override bool OnUpdateBreakState() { return DriverJoint.IsBreaking( this ); }
	}

	public class DriverFixedJoint : FixedJoint
	{
		public DriverFixedJoint( Body body1, Body body2 ) : base( body1, body2 ) { }
		protected override void OnSetBroken() { }
		protected override void OnUpdatePushedToWorld() { }
		protected override bool OnUpdateBreakState() { return DriverJoint.IsBreaking( this ); }
	}

	/// <summary>Keeps the gears it is told; without contacts its wheels are always in the air.</summary>
	public class DriverVehicle : PhysicsVehicle
	{
		int currentGear, targetGear;

		public DriverVehicle( PhysicsScene scene, Body baseBody ) : base( scene, baseBody ) { }

		protected override void OnUpdatePushedToWorld() { }
		protected override void OnUpdateAutoGearSettings() { }
		public override void SetInputData( InputDataTypes inputType, InputSmoothingSettings smoothingSettings, Engine.Utils.Pair<float, float>[] steerVsForwardSpeedTable,
			float accel, float brake, float steer, float handbrake ) { }

		public override void SetToRestState()
		{
			BaseBody.LinearVelocity = Vec3.Zero;
			BaseBody.AngularVelocity = Vec3.Zero;
		}

		public override void ForceGearChange( int gear ) { currentGear = targetGear = gear; }
		public override void StartGearChange( int gear ) { targetGear = gear; }
		public override int GetCurrentGear() { return currentGear; }
		public override int GetTargetGear() { return targetGear; }
		public override Radian GetEngineRotationSpeed() { return Radian.Zero; }
		public override Radian[] GetWheelsRotationSpeed() { return new Radian[ WheelCount ]; }
		public override Radian[] GetWheelsSteer() { return new Radian[ WheelCount ]; }
		public override Radian[] GetWheelsRotationAngle() { return new Radian[ WheelCount ]; }
		public override float[] GetWheelsSuspensionJounce() { return new float[ WheelCount ]; }
		public override float[] GetWheelsTireLongitudinalSlip() { return new float[ WheelCount ]; }
		public override float[] GetWheelsTireLateralSlip() { return new float[ WheelCount ]; }
		public override float[] GetWheelsTireFriction() { return new float[ WheelCount ]; }

		public override bool[] AreWheelsInAir()
		{
			bool[] result = new bool[ WheelCount ];
			for( int n = 0; n < result.Length; n++ )
				result[ n ] = true;
			return result;
		}

		public override object CallCustomMethod( string message, object param ) { return null; }
	}
}
