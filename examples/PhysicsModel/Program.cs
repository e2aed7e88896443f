// Starts the physics world on the driver stand-in, loads the physics model file named on the command
// line (a path under the program's folder, or an absolute one), prints its bodies, shapes, joints and
// motors, then simulates it and prints where the bodies are.
using System;
using Engine.PhysicsSystem;
using PhysicsDriver;

static class Program
{
	static int Main( string[] args )
	{
		if( args.Length != 1 )
		{
			Console.Error.WriteLine( "Usage: PhysicsModel.exe <physics model file>" );
			return 1;
		}

		PhysicsWorld.Init( new DriverPhysicsWorld() );
		PhysicsScene scene = PhysicsWorld.Instance.MainScene;
		PhysicsModel model = scene.LoadPhysicsModel( args[ 0 ] );
		if( model == null )
			return 1;

		foreach( Body body in model.Bodies )
		{
			Console.WriteLine( "{0}{1}: mass {2:0.###}, volume {3:0.###}", body, body.Static ? " (static)" : "", body.Mass, body.Volume );
			foreach( Shape shape in body.Shapes )
				Console.WriteLine( "  {0}: volume {1:0.###}, density {2}, mass {3:0.###}", shape, shape.Volume, shape.Density, shape.Density * shape.Volume );
		}
		foreach( Joint joint in model.Joints )
			Console.WriteLine( "{0}: {1} - {2}, at {3}", joint, joint.Body1.Name, joint.Body2.Name, joint.GetPosition() );
		foreach( Motor motor in model.Motors )
		{
			ServoMotor servo = motor as ServoMotor;
			Console.WriteLine( servo != null ? string.Format( "{0}: on {1}, axis {2}, to {3} degrees", servo, servo.Joint.Name,
				servo.JointAxis.Direction, servo.DesiredAngle ) : motor.ToString() );
		}

		model.PushToWorld();
		for( int n = 1; n <= 3; n++ )
		{
			scene.Simulate( .5f );
			Console.WriteLine( "After {0} s:", n * .5f );
			foreach( Body body in model.Bodies )
				Console.WriteLine( "  {0}: position {1}", body.Name, body.Position );
		}

		PhysicsWorld.Shutdown();
		return 0;
	}
}
