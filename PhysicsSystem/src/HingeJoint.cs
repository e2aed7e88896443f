/*
 * Holds the driver-independent state of a single-axis joint: an anchor point and one RotationAxis
 * bound to this joint in the constructor. Editors, copying and loading set the anchor through the
 * Anchor property, which is locked once the joint is in the world. Driver subclasses write live
 * values back through UpdateDataFromLibrary. OnLoad and OnSave use the "anchor" attribute and an
 * "axis" child block. Model declarations are mapped to world space by rotating and offsetting
 * their local anchor and axis. The PhysX drive methods are stubs that only warn unless a driver
 * overrides them.
 */
using System;
using System.ComponentModel;
using Engine.FileSystem;
using Engine.PhysicsSystem;
using Engine.MathEx;
using Engine.Utils;

namespace Engine.PhysicsSystem
{
	/// <summary>
	/// Defines a hinge joint.
	/// </summary>
	public abstract class HingeJoint : Joint
	{
		Vec3 anchor;

		RotationAxis axis;

		////////////////////////////////////////////////////////////////////////////////////////////////////

		protected HingeJoint( Body body1, Body body2, RotationAxis axis )
			: base( Type.Hinge, body1, body2 )
		{
			this.axis = axis;
			axis._InitInternal( this );
		}

		[LocalizedDisplayName( "Anchor", "PhysicsSystem" )]
		[LocalizedCategory( "General", "PhysicsSystem" )]
		[LocalizedDescription( "Specifies the point where the two bodies are attached.", "PhysicsSystem" )]
		public Vec3 Anchor
		{
			get { return anchor; }
			set
			{
				// Editing the anchor is only allowed before the joint is pushed to the world;
				// afterwards a fatal error is logged.
				if( PushedToWorld )
					Log.Fatal( "BallJoint: Unable to change HingeJoint.Anchor property while joint is created in the world." );
				anchor = value;
			}
		}

		[LocalizedCategory( "General", "PhysicsSystem" )]
		[TypeConverter( typeof( ExpandableObjectConverter ) )]
		[LocalizedDisplayName( "Axis", "PhysicsSystem" )]
		[LocalizedDescription( "Specifies rotational axis this joint.", "PhysicsSystem" )]
		public RotationAxis Axis
		{
			get { return axis; }
		}

		public override string ToString()
		{
			string s = ToolsLocalization.Translate( "PhysicsSystem", "Hinge joint" );
			if( !string.IsNullOrEmpty( Name ) )
				s += ": " + Name;
			return s;
		}

		public override Vec3 GetPosition()
		{
			// A broken joint no longer has a meaningful anchor, so the first body's position is
			// reported instead.
			if( Broken )
				return Body1.Position;
			return Anchor;
		}

		/// <summary>
		/// Writes the fields directly rather than through the properties, so driver updates made
		/// while the joint is in the world bypass the PushedToWorld check.
		/// </summary>
		protected void UpdateDataFromLibrary( ref Vec3 anchor, ref Vec3 axisDirection )
		{
			this.anchor = anchor;
			axis.direction = axisDirection;
		}

		protected internal override void OnCopyDataFrom( Joint source )
		{
			base.OnCopyDataFrom( source );

			// The source must be a HingeJoint; any other joint type makes this cast throw.
			var source2 = (HingeJoint)source;
			Anchor = source2.anchor;
			Axis._CopyDataFromInternal( source2.Axis );
		}

		protected internal override bool OnLoad( TextBlock block, string modelFileName )
		{
			if( !base.OnLoad( block, modelFileName ) )
				return false;

			// Absent entries keep their current values. The method returns false if the base load
			// fails or the axis block fails to load.
			if( block.IsAttributeExist( "anchor" ) )
				Anchor = Vec3.Parse( block.GetAttribute( "anchor" ) );

			var axisBlock = block.FindChild( "axis" );
			if( axisBlock != null && !Axis._LoadInternal( axisBlock, modelFileName ) )
				return false;

			return true;
		}

		protected internal override void OnSave( TextBlock block )
		{
			base.OnSave( block );

			block.SetAttribute( "anchor", Anchor.ToString() );

			var axisBlock = block.AddChild( "axis" );
			Axis._SaveInternal( axisBlock );
		}

		////////////////////////////////////////////////////////////////////////////////////////////////////

		protected override void OnDebugRender( DebugGeometry debugGeometry, float timeInterpolate, float alpha, bool simpleGeometry, bool specialColorEnabled, ref ColorValue specialColor )
		{
			base.OnDebugRender( debugGeometry, timeInterpolate, alpha, simpleGeometry, specialColorEnabled, ref specialColor );

			if( !Broken )
			{
				var anchor2 = Anchor;
				// Draws one line of length Direction times one, centred on the anchor. It is
				// skipped once the joint is broken.
				Vec3 axisSize = Axis.Direction * .5f;
				debugGeometry.AddLine( anchor2 - axisSize, anchor2 + axisSize );
			}
		}

		////////////////////////////////////////////////////////////////////////////////////////////////////

		public override BaseAxis GetAxisByIndex( int index )
		{
			// The only axis has index 1, so every other index returns null.
			if( index == 1 )
				return axis;
			return null;
		}

		public override int GetAxisIndex( BaseAxis axis )
		{
			// Returns -1 for any axis that is not this joint's own.
			if( this.axis == axis )
				return 1;
			return -1;
		}

		protected internal override void OnResetTransformFromModelDeclaration( Joint declarationJoint, ref Vec3 position, ref Quat rotation )
		{
			base.OnResetTransformFromModelDeclaration( declarationJoint, ref position, ref rotation );

			var declarationHingeJoint = (HingeJoint)declarationJoint;
			// The declaration's anchor is rotated and then offset by position, while the axis
			// direction is only rotated.
			Anchor = position + declarationHingeJoint.Anchor * rotation;
			Axis.Direction = declarationHingeJoint.Axis.Direction * rotation;
		}

		public virtual void PhysX_SetDrive( float targetVelocity, float maxForce, bool freeSpin, float driveGearRatio )
		{
			// The base version only warns and changes nothing. A driver that supports motor drives
			// overrides it.
			Log.Warning( "HingeJoint: PhysX_SetDrive: Drive is not supported on {0}.", PhysicsWorld.Instance.DriverName );
		}

		public virtual bool PhysX_GetDrive( out float targetVelocity, out float maxForce, out bool freeSpin, out float driveGearRatio )
		{
			Log.Warning( "HingeJoint: PhysX_GetDrive: Drive is not supported on {0}.", PhysicsWorld.Instance.DriverName );
			// The out values are zeroed and false is returned, so callers can tell that no drive
			// settings were read.
			targetVelocity = 0;
			maxForce = 0;
			freeSpin = false;
			driveGearRatio = 0;
			return false;
		}
	}
}
