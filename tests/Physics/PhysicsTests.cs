using System;
using System.IO;
using Engine.FileSystem;
using Engine.MathEx;
using Engine.PhysicsSystem;
using PhysicsDriver;
using Xunit;

namespace Tests.Physics
{
	// One class: the physics world is a single instance, so these tests run one after another.
	public class PhysicsTests
	{
		/// <summary>
		/// Runs once, before any test; every scene comes from this single world.
		/// </summary>
		static PhysicsTests()
		{
			PhysicsWorld.Init( new DriverPhysicsWorld() );
		}

		/// <summary>
		/// Zero gravity, so only the forces and motors a test adds move its bodies.
		/// </summary>
		static PhysicsScene NewScene()
		{
			PhysicsScene scene = PhysicsWorld.Instance.CreateScene( "test" );
			scene.Gravity = Vec3.Zero;
			return scene;
		}

		static Body NewBody( PhysicsScene scene, Vec3 position )
		{
			Body body = scene.CreateBody();
			body.CreateShape( Shape.Type.Sphere );
			body.Position = position;
			body.PushedToWorld = true;
			return body;
		}

		static HingeJoint NewHinge( PhysicsScene scene )
		{
			// Body1 at the origin, body2 three units along X, axis along Z, so torques about Z
			// turn the hinge.
			HingeJoint hinge = scene.CreateHingeJoint( NewBody( scene, Vec3.Zero ), NewBody( scene, new Vec3( 3, 0, 0 ) ) );
			hinge.Axis.Direction = new Vec3( 0, 0, 1 );
			hinge.PushedToWorld = true;
			return hinge;
		}

		// The example's model file, copied beside the tests.
		static readonly string ModelPath = Path.Combine( AppDomain.CurrentDomain.BaseDirectory, "Model.physics" );

		static void Near( Vec3 expected, Vec3 actual )
		{
			Assert.True( ( expected - actual ).Length() < 1e-4f, string.Format( "Expected {0}, got {1}", expected, actual ) );
		}

		[Fact]
		public void ModelFile_LoadsAndSavesBackToTheSameText()
		{
			PhysicsModel model = NewScene().LoadPhysicsModel( ModelPath );
			TextBlock saved = new TextBlock();
			model.Save( saved );
			// Carriage returns are dropped from the file so the check holds however it was copied;
			// the dump must have none.
			Assert.Equal( File.ReadAllText( ModelPath ).Replace( "\r", "" ), saved.DumpToString() );
		}

		[Fact]
		public void Shapes_GiveVolumeMassAndBoundsAndMendBadSizes()
		{
			Body body = NewScene().CreateBody();
			body.Position = new Vec3( 10, 0, 0 );

			var sphere = (SphereShape)body.CreateShape( Shape.Type.Sphere );
			// A negative radius is taken by size: volume 4/3·π·8 = 32/3·π, bounds 10 ± 2 on X.
			sphere.Radius = -2;
			Assert.Equal( 2, sphere.Radius );
			Assert.Equal( 32 / 3f * MathFunctions.PI, sphere.Volume, 3 );
			Assert.Equal( new Bounds( new Vec3( 8, -2, -2 ), new Vec3( 12, 2, 2 ) ), sphere.GetGlobalBounds() );

			var box = (BoxShape)body.CreateShape( Shape.Type.Box );
			// Negative sizes flip and zero rises to .01: volume 2 × .01 × 3 = .06, half-sizes 1,
			// .005, 1.5 around the body.
			box.Dimensions = new Vec3( 2, 0, -3 );
			box.Density = 1000;
			Assert.Equal( new Vec3( 2, .01f, 3 ), box.Dimensions );
			Assert.Equal( .06f, box.Volume, 5 );
			Assert.Equal( new Bounds( new Vec3( 9, -.005f, -1.5f ), new Vec3( 11, .005f, 1.5f ) ), box.GetGlobalBounds() );

			var capsule = (CapsuleShape)body.CreateShape( Shape.Type.Capsule );
			// The bounds show a radius of 1 along Z: 2π for the middle plus 4/3·π for the caps
			// gives 10/3·π, and Z reaches ±(1 + 1).
			capsule.Length = 2;
			Assert.Equal( 10 / 3f * MathFunctions.PI, capsule.Volume, 3 );
			Assert.Equal( new Bounds( new Vec3( 9, -1, -2 ), new Vec3( 11, 1, 2 ) ), capsule.GetGlobalBounds() );

			// A cylinder lies along its Z axis: turned about X and moved, its length runs along Y.
			var cylinder = (CylinderShape)body.CreateShape( Shape.Type.Cylinder );
			// π·.5²·4 = π; after the turn Y reaches ±2, while Z stays at the offset 1 ± the
			// radius, .5 to 1.5.
			cylinder.Radius = .5f;
			cylinder.Length = 4;
			cylinder.Position = new Vec3( 0, 0, 1 );
			cylinder.Rotation = new Angles( 90, 0, 0 ).ToQuat();
			Assert.Equal( MathFunctions.PI, cylinder.Volume, 3 );
			Bounds bounds = cylinder.GetGlobalBounds();
			Near( new Vec3( 9.5f, -2, .5f ), bounds.Minimum );
			Near( new Vec3( 10.5f, 2, 1.5f ), bounds.Maximum );

			// Mass follows density and size changes; density is floored at 0.0001.
			sphere.Density = -5;
			Assert.Equal( .0001f, sphere.Density );
			// Capsule and cylinder were never given a density; the sum counts them at 500 each.
			float mass = .0001f * sphere.Volume + 1000 * box.Volume + 500 * ( capsule.Volume + cylinder.Volume );
			Assert.Equal( mass, body.Mass, 2 );
			sphere.Radius = 0;
			// Zero radius rises to the .01 floor: volume 4/3·π·1e-6.
			Assert.Equal( .01f, sphere.Radius );
			Assert.Equal( 4 / 3f * MathFunctions.PI * 1e-6f, sphere.Volume, 8 );
		}

		[Fact]
		public void Joints_KeepAnchorsAxesLimitsAndBreakWithinTheSceneLists()
		{
			PhysicsScene scene = NewScene();
			HingeJoint hinge = NewHinge( scene );
			Body body1 = hinge.Body1, body2 = hinge.Body2;

			BallJoint ball = scene.CreateBallJoint( body1, body2 );
			ball.Axis1.Direction = new Vec3( 2, 0, 0 );
			ball.Axis2.Direction = new Vec3( 0, 1, 0 );
			// Axis3 reads (0, 0, 1), square to the other two, and keeps it when set directly.
			Assert.Equal( new Vec3( 0, 0, 1 ), ball.Axis3.Direction );
			ball.Axis3.Direction = new Vec3( 1, 0, 0 );
			Assert.Equal( new Vec3( 0, 0, 1 ), ball.Axis3.Direction );
			ball.Axis1.Direction = Vec3.Zero;
			Assert.Equal( new Vec3( 1, 0, 0 ), ball.Axis1.Direction );

			// Restitution clamps into 0..1; spring and break force are floored at 0.
			ball.Axis1.LimitsRestitution = 1.5f;
			ball.Axis1.LimitsSpring = -1;
			ball.BreakMaxForce = -5;
			Assert.Equal( 1, ball.Axis1.LimitsRestitution );
			Assert.Equal( 0, ball.Axis1.LimitsSpring );
			Assert.Equal( 0, ball.BreakMaxForce );
			Hinge2Joint hinge2 = scene.CreateHinge2Joint( body1, body2 );
			// Axis2 of a Hinge2 joint refuses limits.
			hinge2.Axis2.LimitsEnabled = true;
			Assert.False( hinge2.Axis2.LimitsEnabled );

			// A pushed joint is in the scene's list and keeps its anchor.
			Assert.Contains( hinge, scene.Joints );
			Assert.DoesNotContain( ball, scene.Joints );
			Assert.Throws<InvalidOperationException>( () => hinge.Anchor = new Vec3( 1, 2, 3 ) );
			Assert.Equal( Vec3.Zero, hinge.GetPosition() );

			// A torque over the limit breaks it in Simulate; the Break handler's unpushing waits
			// until the scene has walked its joints.
			hinge.BreakMaxTorque = .001f;
			bool broken = false;
			hinge.Break += joint => { broken = joint.Broken; joint.PushedToWorld = false; };
			body2.AddForce( ForceType.GlobalTorque, 0, new Vec3( 0, 0, 1 ), Vec3.Zero );
			scene.Simulate( scene.StepSize );
			Assert.True( broken );
			Assert.DoesNotContain( hinge, scene.Joints );
			Assert.Equal( body1.Position, hinge.GetPosition() );

			// Placing a model moves its joints' anchors and turns their axes.
			PhysicsModel model = scene.LoadPhysicsModel( ModelPath );
			Vec3 position = new Vec3( 10, 0, 0 );
			Quat rotation = new Angles( 0, 0, 90 ).ToQuat();
			model.ResetTransformFromModelDeclaration( ref position, ref rotation );
			Near( new Vec3( 10, 0, .5f ), ( (HingeJoint)model.Joints[ 0 ] ).Anchor );
			Near( new Vec3( -1, 0, 0 ), ( (HingeJoint)model.Joints[ 0 ] ).Axis.Direction );

			// Disposing a body disposes its joints.
			body1.Dispose();
			// The two joints never pushed and the one that broke all go with the body.
			Assert.True( ball.IsDisposed && hinge2.IsDisposed && hinge.IsDisposed );
			Assert.Empty( body2.RelatedJoints );
		}

		[Fact]
		public void Motors_ApplyTheirControlLawsThroughAddForce()
		{
			PhysicsScene scene = NewScene();
			HingeJoint hinge = NewHinge( scene );
			Body body1 = hinge.Body1, body2 = hinge.Body2;

			ServoMotor servo = scene.CreateServoMotor( hinge, hinge.Axis );
			servo.DesiredAngle = 90;
			servo.ApplyForceToBody1 = false;
			servo.PushedToWorld = true;
			scene.Simulate( scene.StepSize );
			Assert.True( body2.AngularVelocity.Z > 0 );
			Assert.Equal( Vec3.Zero, body1.AngularVelocity );

			// Above MaxVelocity the servo brakes, whatever its target.
			servo.MaxVelocity = 1;
			body2.AngularVelocity = new Vec3( 0, 0, 1 );
			scene.Simulate( scene.StepSize );
			Assert.True( body2.AngularVelocity.Z < 1 );
			servo.Dispose();
			Assert.Empty( hinge.RelatedMotors );

			// The geared motor drives the axis towards its speed, the bodies turning opposite ways.
			GearedMotor geared = scene.CreateGearedMotor( hinge, hinge.Axis );
			geared.DesiredVelocity = -90;
			geared.PushedToWorld = true;
			// Cleared so the servo's leftover spin cannot decide the signs checked below.
			body2.AngularVelocity = Vec3.Zero;
			scene.Simulate( scene.StepSize );
			Assert.True( body2.AngularVelocity.Z < 0 && body1.AngularVelocity.Z > 0 );
			geared.Dispose();

			// The attractor pulls the two bodies together.
			AttractorMotor attractor = scene.CreateAttractorMotor( body1, body2 );
			attractor.PushedToWorld = true;
			scene.Simulate( scene.StepSize );
			// Body1 sits at x 0 and body2 at x 3, so pulling together means +X for body1, −X for
			// body2.
			Assert.True( body1.LinearVelocity.X > 0 && body2.LinearVelocity.X < 0 );
			Assert.Contains( attractor, scene.Motors );
			body1.Dispose();
			Assert.True( attractor.IsDisposed );
			Assert.DoesNotContain( attractor, scene.Motors );
		}

		[Fact]
		public void ContactGroups_FollowTheSpecialTableWhenEnabled()
		{
			PhysicsScene scene = NewScene();
			// The special table cannot be written while it is disabled.
			Assert.Throws<InvalidOperationException>( () => scene.SetupSpecialContactGroups( 3, 5, true ) );
			Assert.True( scene.IsContactGroupsContactable( 2, 1 ) );
			Assert.False( scene.IsContactGroupsContactable( 2, 3 ) );

			scene.SpecialContactGroupsEnabled = true;
			Assert.False( scene.IsContactGroupsContactable( 2, 1 ) );
			// A pair holds both ways; group 31 set alone contacts every group, itself included.
			scene.SetupSpecialContactGroups( 3, 5, true );
			scene.SetupSpecialContactGroup( 31, true );
			Assert.True( scene.IsContactGroupsContactable( 3, 5 ) && scene.IsContactGroupsContactable( 5, 3 ) );
			Assert.True( scene.IsContactGroupsContactable( 0, 31 ) && scene.IsContactGroupsContactable( 31, 31 ) );
			Assert.False( scene.IsContactGroupsContactable( 3, 4 ) );
			scene.SetupSpecialContactGroups( 5, 3, false );
			Assert.False( scene.IsContactGroupsContactable( 3, 5 ) || scene.IsContactGroupsContactable( 5, 3 ) );
			// The world's own check is not swayed by this scene's table.
			Assert.False( PhysicsWorld.Instance.IsContactGroupsContactable( 3, 31 ) || PhysicsWorld.Instance.IsContactGroupsContactable( 5, 3 ) );

			scene.SpecialContactGroupsEnabled = false;
			Assert.True( scene.IsContactGroupsContactable( 2, 1 ) );
		}

		[Fact]
		public void Vehicle_InitDataHoldsWheelsGearsAndTorqueCurve()
		{
			PhysicsScene scene = NewScene();
			PhysicsVehicle vehicle = scene.CreateVehicle( NewBody( scene, Vec3.Zero ) );
			PhysicsVehicle.InitDataClass data = vehicle.InitData;
			data.Gears.Add( new PhysicsVehicle.InitDataClass.GearItem( -1, -4 ) );
			data.Gears.Add( new PhysicsVehicle.InitDataClass.GearItem( 1, 4 ) );
			data.Gears.Add( new PhysicsVehicle.InitDataClass.GearItem( 2, 2.5f ) );
			data.EngineTorqueCurve.Add( new PhysicsVehicle.InitDataClass.EngineTorqueCurveItem( .8f, 0 ) );
			data.EngineTorqueCurve.Add( new PhysicsVehicle.InitDataClass.EngineTorqueCurveItem( 1, .5f ) );
			data.WheelRearLeft.WheelMaxSteer = 120;
			data.WheelRearLeft.WheelToeAngle = -120;
			data.WheelRearLeft.Mass = 0;
			data.DifferentialFrontRearSplit = 2;

			// Gears are looked up by number, not list position; an unknown number gives null.
			Assert.Equal( 2.5f, data.FindGearByNumber( 2 ).Ratio );
			Assert.Null( data.FindGearByNumber( 3 ) );
			Assert.Equal( 1, data.EngineTorqueCurve[ 1 ].NormalizedTorque );
			Assert.Same( data.WheelRearLeft, data.GetWheelItem( (int)PhysicsVehicle.WheelNames.RearLeft ) );
			Assert.Null( data.GetWheelItem( vehicle.WheelCount ) );
			// Steer and toe clamp just inside ±90, mass floors at .0001 and the split caps at 1.
			Assert.Equal( 89.9999f, (float)data.WheelRearLeft.WheelMaxSteer );
			Assert.Equal( -89.9999f, (float)data.WheelRearLeft.WheelToeAngle );
			Assert.Equal( .0001f, data.WheelRearLeft.Mass );
			Assert.Equal( 1, data.DifferentialFrontRearSplit );

			vehicle.PushedToWorld = true;
			Assert.Contains( vehicle, scene.Vehicles );
			vehicle.Dispose();
			Assert.Empty( scene.Vehicles );
		}
	}
}
