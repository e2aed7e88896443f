/*
 * Applies an attraction force between two physics bodies once per update and stores the tuning
 * values that shape that force. The constructor registers the motor with both bodies, and Dispose
 * removes those registrations. Strength, exponent and the two apply flags can be copied from
 * another motor and saved to or loaded from a text block. There are two serialization paths: one
 * against built-in defaults, and one against a declaration motor.
 */
using System;
using System.ComponentModel;
using Engine.MathEx;
using Engine.FileSystem;
using Engine.Utils;

namespace Engine.PhysicsSystem
{
	/// <summary>
	/// Defines a motor for gravitational attraction between two bodies.
	/// </summary>
	public sealed class AttractorMotor : Motor
	{
		/// <summary>
		/// Set once by the constructor and cleared only by Dispose; OnUpdate reads them through
		/// Body1 and Body2 on each step.
		/// </summary>
		Body body1;
		Body body2;

		/// <summary>
		/// OnSave omits exponent when it equals 1.0f and omits each flag when it is true, so an
		/// attribute missing on load falls back to these initial values.
		/// </summary>
		float strength = 100;
		float exponent = 1.0f;
		bool applyForceToBody1 = true;
		bool applyForceToBody2 = true;

		/// <summary>
		/// Registers the motor with both bodies, which is exactly what Dispose undoes. The scene is
		/// taken from body1, so body1 must not be null.
		/// </summary>
		internal AttractorMotor( Body body1, Body body2 )
			: base( body1.Scene, Type.Attractor )
		{
			this.body1 = body1;
			this.body2 = body2;

			body1._AddRelatedMotorInternal( this );
			body2._AddRelatedMotorInternal( this );
		}

		/// <summary>
		/// Frees resources this object.
		/// </summary>
		public override void Dispose()
		{
			// Each body is unregistered and its field is nulled before base.Dispose, so a second
			// Dispose call finds null fields and skips unregistering.
			if( body1 != null )
			{
				body1._RemoveRelatedMotorInternal( this );
				body1 = null;
			}
			if( body2 != null )
			{
				body2._RemoveRelatedMotorInternal( this );
				body2 = null;
			}

			base.Dispose();
		}

		/// <summary>
		/// The first body.
		/// </summary>
		[LocalizedCategory( "General", "PhysicsSystem" )]
		[LocalizedDisplayName( "Body1", "PhysicsSystem" )]
		[LocalizedDescription( "First physics body.", "PhysicsSystem" )]
		public Body Body1
		{
			get { return body1; }
		}

		/// <summary>
		/// The second body.
		/// </summary>
		[LocalizedCategory( "General", "PhysicsSystem" )]
		[LocalizedDisplayName( "Body2", "PhysicsSystem" )]
		[LocalizedDescription( "Second physics body.", "PhysicsSystem" )]
		public Body Body2
		{
			get { return body2; }
		}

		/// <summary>
		/// The one of parameters of the calculation gravitational force between bodies. Equation: Magnitude = (strength * bodyMass1 * bodyMass2) / distance ^ exponent.
		/// </summary>
		[LocalizedCategory( "General", "PhysicsSystem" )]
		[LocalizedDisplayName( "Strength", "PhysicsSystem" )]
		[LocalizedDescription( "The one of parameters of the calculation gravitational force between bodies. Equation: Magnitude = (strength * bodyMass1 * bodyMass2) / distance ^ exponent.", "PhysicsSystem" )]
		[DefaultValue( 100.0f )]
		public float Strength
		{
			get { return strength; }
			set { strength = value; }
		}

		/// <summary>
		/// The one of parameters of the calculation gravitational force between bodies. Equation: Magnitude = (strength * bodyMass1 * bodyMass2) / distance ^ exponent.
		/// </summary>
		[LocalizedCategory( "General", "PhysicsSystem" )]
		[LocalizedDisplayName( "Exponent", "PhysicsSystem" )]
		[LocalizedDescription( "The one of parameters of the calculation gravitational force between bodies. Equation: Magnitude = (strength * bodyMass1 * bodyMass2) / distance ^ exponent.", "PhysicsSystem" )]
		[DefaultValue( 1.0f )]
		public float Exponent
		{
			get { return exponent; }
			set { exponent = value; }
		}

		/// <summary>
		/// Specifies if the force should be applied to the first body.
		/// </summary>
		[LocalizedCategory( "General", "PhysicsSystem" )]
		[LocalizedDisplayName( "ApplyForceToBody1", "PhysicsSystem" )]
		[LocalizedDescription( "Specifies if the force should be applied to the first body.", "PhysicsSystem" )]
		[DefaultValue( true )]
		public bool ApplyForceToBody1
		{
			get { return applyForceToBody1; }
			set { applyForceToBody1 = value; }
		}

		/// <summary>
		/// Specifies if the force should be applied to the second body.
		/// </summary>
		[LocalizedCategory( "General", "PhysicsSystem" )]
		[LocalizedDisplayName( "ApplyForceToBody2", "PhysicsSystem" )]
		[LocalizedDescription( "Specifies if the force should be applied to the second body.", "PhysicsSystem" )]
		[DefaultValue( true )]
		public bool ApplyForceToBody2
		{
			get { return applyForceToBody2; }
			set { applyForceToBody2 = value; }
		}

		/// <summary>
		/// Returns a string that represents the current object.
		/// </summary>
		public override string ToString()
		{
			string result = ToolsLocalization.Translate( "PhysicsSystem", "Attractor motor" );
			if( !string.IsNullOrEmpty( Name ) )
				result += ": " + Name;
			return result;
		}

		protected internal override void OnCopyDataFrom( Motor source )
		{
			base.OnCopyDataFrom( source );

			// The cast throws InvalidCastException unless source is an AttractorMotor. The values
			// go through setters that only assign.
			AttractorMotor sourceMotor = (AttractorMotor)source;
			Strength = sourceMotor.strength;
			Exponent = sourceMotor.exponent;
			ApplyForceToBody1 = sourceMotor.ApplyForceToBody1;
			ApplyForceToBody2 = sourceMotor.ApplyForceToBody2;
		}

		/// <summary>
		/// Implements a serialization from text block.
		/// </summary>
		protected internal override bool OnLoad( TextBlock block, string modelFileName )
		{
			if( !base.OnLoad( block, modelFileName ) )
				return false;

			// Every attribute is optional, and a missing one keeps the current value. float.Parse
			// and bool.Parse use the current culture and throw on malformed text.
			if( block.IsAttributeExist( "strength" ) )
				Strength = float.Parse( block.GetAttribute( "strength" ) );
			if( block.IsAttributeExist( "exponent" ) )
				Exponent = float.Parse( block.GetAttribute( "exponent" ) );
			if( block.IsAttributeExist( "applyForceToBody1" ) )
				ApplyForceToBody1 = bool.Parse( block.GetAttribute( "applyForceToBody1" ) );
			if( block.IsAttributeExist( "applyForceToBody2" ) )
				ApplyForceToBody2 = bool.Parse( block.GetAttribute( "applyForceToBody2" ) );

			return true;
		}

		/// <summary>
		/// Implements a serialization to text block.
		/// </summary>
		protected internal override void OnSave( TextBlock block )
		{
			base.OnSave( block );

			// Strength is always written. Exponent and the flags are written only when they differ
			// from 1.0f and true, which OnLoad restores by leaving absent attributes alone.
			block.SetAttribute( "strength", Strength.ToString() );
			if( Exponent != 1.0f )
				block.SetAttribute( "exponent", Exponent.ToString() );
			if( !ApplyForceToBody1 )
				block.SetAttribute( "applyForceToBody1", ApplyForceToBody1.ToString() );
			if( !ApplyForceToBody2 )
				block.SetAttribute( "applyForceToBody2", ApplyForceToBody2.ToString() );
		}

		protected internal override void OnLoadWorldSerialization( TextBlock block )
		{
			base.OnLoadWorldSerialization( block );

			if( block.IsAttributeExist( "strength" ) )
				Strength = float.Parse( block.GetAttribute( "strength" ) );
			if( block.IsAttributeExist( "exponent" ) )
				Exponent = float.Parse( block.GetAttribute( "exponent" ) );
			if( block.IsAttributeExist( "applyForceToBody1" ) )
				ApplyForceToBody1 = bool.Parse( block.GetAttribute( "applyForceToBody1" ) );
			if( block.IsAttributeExist( "applyForceToBody2" ) )
				ApplyForceToBody2 = bool.Parse( block.GetAttribute( "applyForceToBody2" ) );
		}

		protected internal override void OnSaveWorldSerialization( Motor motorDeclaration, TextBlock block )
		{
			base.OnSaveWorldSerialization( motorDeclaration, block );

			// Strength and exponent are written only when they differ from the declaration motor.
			// The flags are compared with true instead of with the declaration.
			AttractorMotor declaration = (AttractorMotor)motorDeclaration;

			if( Strength != declaration.Strength )
				block.SetAttribute( "strength", Strength.ToString() );
			if( Exponent != declaration.Exponent )
				block.SetAttribute( "exponent", Exponent.ToString() );
			if( !ApplyForceToBody1 )
				block.SetAttribute( "applyForceToBody1", ApplyForceToBody1.ToString() );
			if( !ApplyForceToBody2 )
				block.SetAttribute( "applyForceToBody2", ApplyForceToBody2.ToString() );
		}

		/// <summary>
		/// Left empty because this class creates no object in the physics library; its whole effect
		/// comes from the forces added in OnUpdate.
		/// </summary>
		protected override void OnUpdatePushedToWorld()
		{
		}

		protected internal override void OnUpdate()
		{
			base.OnUpdate();

			// Worked example with masses 2 and 3, strength 100, exponent 1, Body1 at (2,0,0) and
			// Body2 at the origin: mag = 600, direction = (2,0,0), divider = 2, force = (600,0,0)
			// * StepSize. direction keeps its length, so the distance enters both the numerator
			// and the divider.
			float bodyMassProduct = Body1.Mass * Body2.Mass;
			float mag = bodyMassProduct * Strength;

			Vec3 direction = Body1.Position - Body2.Position;
			float divider = MathFunctions.Pow( direction.Length(), Exponent );
			// With a positive exponent, coincident bodies give a zero length. The tiny divider
			// prevents division by zero, and because direction is then zero the force is zero and
			// nothing is applied.
			if( divider == 0.0f )
				divider = 0.00001f;

			Vec3 force = direction * ( mag / divider ) * Scene.StepSize;

			// direction points from Body2 to Body1, so Body2 gets +force toward Body1 and Body1
			// gets -force toward Body2. A zero force, from zero mass, zero strength or coincident
			// bodies, skips both calls.
			if( force != Vec3.Zero )
			{
				if( ApplyForceToBody1 )
					Body1.AddForce( ForceType.Global, 0, -force, Vec3.Zero );
				if( ApplyForceToBody2 )
					Body2.AddForce( ForceType.Global, 0, force, Vec3.Zero );
			}
		}
	}
}
