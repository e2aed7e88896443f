/*
 * Holds the editable state shared by ball joints and passes it on to derived classes. That state
 * is an anchor point, three rotation axes and three PhysX motion-lock flags. The anchor can only
 * be set before the joint is pushed to the world; library data flows back in through
 * UpdateDataFromLibrary, which writes the fields directly. The class copies, loads, saves,
 * debug-draws and re-places this state from a model declaration. The PhysX drive methods are
 * virtual placeholders that only warn in this class.
 */
using System;
using System.ComponentModel;
using Engine.MathEx;
using Engine.FileSystem;
using Engine.Utils;

namespace Engine.PhysicsSystem
{
	/// <summary>
	/// Defines a joint specifies that two objects must stay per anchor afterwards.
	/// </summary>
	public abstract class BallJoint : Joint
	{
		/// <summary>
		/// Written by the Anchor setter and by UpdateDataFromLibrary; GetPosition, OnDebugRender
		/// and OnSave read it.
		/// </summary>
		Vec3 anchor = Vec3.Zero;

		/// <summary>
		/// Supplied by the derived constructor with no setter, so the same objects stay for the
		/// joint's lifetime and are changed in place.
		/// </summary>
		RotationAxis axis1;
		RotationAxis axis2;
		RotationAxis axis3;

		/// <summary>
		/// All three start true. OnSave writes a flag only when it is false, so an attribute absent
		/// in OnLoad leaves the flag true.
		/// </summary>
		bool physX_MotionLockedAxisX = true;
		bool physX_MotionLockedAxisY = true;
		bool physX_MotionLockedAxisZ = true;

		/// <summary>
		/// Specify drives index.
		/// </summary>
		public enum PhysX_Drive
		{
			X,
			Y,
			Z,
			Swing,
			Twist,
			Slerp,
		}

		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="body1">The first body.</param>
		/// <param name="body2">The second body.</param>
		/// <param name="axis1">The axis limit description.</param>
		/// <param name="axis2">The axis limit description.</param>
		/// <param name="axis3">The axis limit description.</param>
		protected BallJoint( Body body1, Body body2, RotationAxis axis1, RotationAxis axis2, RotationAxis axis3 )
			: base( Type.Ball, body1, body2 )
		{
			this.axis1 = axis1;
			axis1._InitInternal( this );
			this.axis2 = axis2;
			axis2._InitInternal( this );
			this.axis3 = axis3;
			axis3._InitInternal( this );
		}

		/// <summary>
		/// Specifies the point where the two bodies are attached.
		/// </summary>
		[LocalizedCategory( "General", "PhysicsSystem" )]
		[LocalizedDisplayName( "Anchor", "PhysicsSystem" )]
		[LocalizedDescription( "Specifies the point where the two bodies are attached.", "PhysicsSystem" )]
		public Vec3 Anchor
		{
			get { return anchor; }
			set
			{
				// The anchor may only change before the joint is pushed to the world; setting it
				// while pushed reports a fatal error.
				if( PushedToWorld )
					Log.Fatal( "BallJoint: Unable to change BallJoint.Anchor property while joint is created in the world." );

				anchor = value;
			}
		}

		/// <summary>
		/// Specifies first rotational axis this joint.
		/// </summary>
		[LocalizedCategory( "General", "PhysicsSystem" )]
		[LocalizedDisplayName( "Axis1", "PhysicsSystem" )]
		[LocalizedDescription( "Specifies first rotational axis this joint.", "PhysicsSystem" )]
		[TypeConverter( typeof( ExpandableObjectConverter ) )]
		public RotationAxis Axis1
		{
			get { return axis1; }
		}

		/// <summary>
		/// Specifies second rotational axis this joint.
		/// </summary>
		[LocalizedCategory( "General", "PhysicsSystem" )]
		[LocalizedDisplayName( "Axis2", "PhysicsSystem" )]
		[LocalizedDescription( "Specifies second rotational axis this joint.", "PhysicsSystem" )]
		[TypeConverter( typeof( ExpandableObjectConverter ) )]
		public RotationAxis Axis2
		{
			get { return axis2; }
		}

		/// <summary>
		/// Specifies third rotational axis this joint.
		/// </summary>
		[LocalizedCategory( "General", "PhysicsSystem" )]
		[LocalizedDisplayName( "Axis3", "PhysicsSystem" )]
		[LocalizedDescription( "Specifies third rotational axis this joint.", "PhysicsSystem" )]
		[TypeConverter( typeof( ExpandableObjectConverter ) )]
		public RotationAxis Axis3
		{
			get { return axis3; }
		}

		/// <summary>
		/// Empty in this class, and derived classes can override it to pass the lock flags on. The
		/// setters below call it only when a flag actually changes.
		/// </summary>
		protected virtual void OnUpdatePhysXMotionLockedAxisParameters()
		{
		}

		[LocalizedCategory( "General", "PhysicsSystem" )]
		[LocalizedDisplayName( "PhysX", "PhysicsSystem" )]
		[DefaultValue( true )]
		public bool PhysX_MotionLockedAxisX
		{
			get { return physX_MotionLockedAxisX; }
			set
			{
				// The early return keeps the hook from running when OnCopyDataFrom or OnLoad
				// assigns a value equal to the current one.
				if( physX_MotionLockedAxisX == value )
					return;

				physX_MotionLockedAxisX = value;
				OnUpdatePhysXMotionLockedAxisParameters();
			}
		}

		[LocalizedCategory( "General", "PhysicsSystem" )]
		[LocalizedDisplayName( "PhysX", "PhysicsSystem" )]
		[DefaultValue( true )]
		public bool PhysX_MotionLockedAxisY
		{
			get { return physX_MotionLockedAxisY; }
			set
			{
				if( physX_MotionLockedAxisY == value )
					return;

				physX_MotionLockedAxisY = value;
				OnUpdatePhysXMotionLockedAxisParameters();
			}
		}

		[LocalizedCategory( "General", "PhysicsSystem" )]
		[LocalizedDisplayName( "PhysX", "PhysicsSystem" )]
		[DefaultValue( true )]
		public bool PhysX_MotionLockedAxisZ
		{
			get { return physX_MotionLockedAxisZ; }
			set
			{
				if( physX_MotionLockedAxisZ == value )
					return;

				physX_MotionLockedAxisZ = value;
				OnUpdatePhysXMotionLockedAxisParameters();
			}
		}

		/// <summary>
		/// Returns a string that represents the current object.
		/// </summary>
		public override string ToString()
		{
			string result = ToolsLocalization.Translate( "PhysicsSystem", "Ball joint" );
			if( !string.IsNullOrEmpty( Name ) )
				result += ": " + Name;
			return result;
		}

		public override Vec3 GetPosition()
		{
			// A broken joint reports Body1's position; otherwise the stored anchor is returned.
			if( Broken )
				return Body1.Position;
			return Anchor;
		}

		/// <summary>
		/// Updates the anchor and the axis directions.
		/// </summary>
		protected void UpdateDataFromLibrary( ref Vec3 anchor, ref Vec3 axis1Direction, ref Vec3 axis2Direction )
		{
			// Fields are written directly, bypassing the Anchor setter's PushedToWorld check, so
			// this can run while the joint is in the world. Axis3 is derived by a cross product:
			// axis1 (1,0,0) and axis2 (0,1,0) give axis3 (0,0,1).
			this.anchor = anchor;
			this.axis1.direction = axis1Direction;
			this.axis2.direction = axis2Direction;
			Vec3.Cross( ref this.axis1.direction, ref this.axis2.direction, out this.axis3.direction );
		}

		protected internal override void OnCopyDataFrom( Joint source )
		{
			base.OnCopyDataFrom( source );

			BallJoint s = (BallJoint)source;

			// Anchor goes through its setter, so copying into a joint already pushed to the world
			// reports a fatal error. The lock flags also use setters and call the hook only on
			// change.
			Anchor = s.anchor;
			Axis1._CopyDataFromInternal( s.Axis1 );
			Axis2._CopyDataFromInternal( s.Axis2 );
			Axis3._CopyDataFromInternal( s.Axis3 );
			PhysX_MotionLockedAxisX = s.PhysX_MotionLockedAxisX;
			PhysX_MotionLockedAxisY = s.PhysX_MotionLockedAxisY;
			PhysX_MotionLockedAxisZ = s.PhysX_MotionLockedAxisZ;
		}

		/// <summary>
		/// Implements a serialization from text block.
		/// </summary>
		protected internal override bool OnLoad( TextBlock block, string modelFileName )
		{
			if( !base.OnLoad( block, modelFileName ) )
				return false;

			// The anchor and each axis child are optional. A failed axis load returns false at
			// once and leaves any later axes and the lock flags unloaded.
			if( block.IsAttributeExist( "anchor" ) )
				Anchor = Vec3.Parse( block.GetAttribute( "anchor" ) );

			TextBlock axis1Block = block.FindChild( "axis1" );
			if( axis1Block != null )
				if( !Axis1._LoadInternal( axis1Block, modelFileName ) )
					return false;

			TextBlock axis2Block = block.FindChild( "axis2" );
			if( axis2Block != null )
				if( !Axis2._LoadInternal( axis2Block, modelFileName ) )
					return false;

			TextBlock axis3Block = block.FindChild( "axis3" );
			if( axis3Block != null )
				if( !Axis3._LoadInternal( axis3Block, modelFileName ) )
					return false;

			if( block.IsAttributeExist( "physX_MotionLockedAxisX" ) )
				PhysX_MotionLockedAxisX = bool.Parse( block.GetAttribute( "physX_MotionLockedAxisX" ) );
			if( block.IsAttributeExist( "physX_MotionLockedAxisY" ) )
				PhysX_MotionLockedAxisY = bool.Parse( block.GetAttribute( "physX_MotionLockedAxisY" ) );
			if( block.IsAttributeExist( "physX_MotionLockedAxisZ" ) )
				PhysX_MotionLockedAxisZ = bool.Parse( block.GetAttribute( "physX_MotionLockedAxisZ" ) );

			return true;
		}

		/// <summary>
		/// Implements a serialization to text block.
		/// </summary>
		protected internal override void OnSave( TextBlock block )
		{
			base.OnSave( block );

			// The anchor and all three axis children are always written; the lock flags are
			// written only when false, matching their default of true.
			block.SetAttribute( "anchor", Anchor.ToString() );

			TextBlock axis1BlockChild = block.AddChild( "axis1" );
			Axis1._SaveInternal( axis1BlockChild );

			TextBlock axis2BlockChild = block.AddChild( "axis2" );
			Axis2._SaveInternal( axis2BlockChild );

			TextBlock axis3BlockChild = block.AddChild( "axis3" );
			Axis3._SaveInternal( axis3BlockChild );

			if( !PhysX_MotionLockedAxisX )
				block.SetAttribute( "physX_MotionLockedAxisX", PhysX_MotionLockedAxisX.ToString() );
			if( !PhysX_MotionLockedAxisY )
				block.SetAttribute( "physX_MotionLockedAxisY", PhysX_MotionLockedAxisY.ToString() );
			if( !PhysX_MotionLockedAxisZ )
				block.SetAttribute( "physX_MotionLockedAxisZ", PhysX_MotionLockedAxisZ.ToString() );
		}

		protected override void OnDebugRender( DebugGeometry debugGeometry, float timeInterpolate, float alpha, bool simpleGeometry, bool specialColorEnabled, ref ColorValue specialColor )
		{
			base.OnDebugRender( debugGeometry, timeInterpolate, alpha, simpleGeometry, specialColorEnabled, ref specialColor );

			// Only axis1 and axis2 are drawn, each as a line through the anchor extending half the
			// direction vector on either side (1 unit long for a unit direction). Nothing is drawn
			// once Broken.
			if( !Broken )
			{
				Vec3 offset;

				offset = Axis1.Direction * .5f;
				debugGeometry.AddLine( anchor - offset, anchor + offset );

				offset = Axis2.Direction * .5f;
				debugGeometry.AddLine( anchor - offset, anchor + offset );
			}
		}

		public override BaseAxis GetAxisByIndex( int index )
		{
			// Indexes are 1-based; 0 or anything above 3 returns null.
			if( index == 1 )
				return axis1;
			if( index == 2 )
				return axis2;
			if( index == 3 )
				return axis3;
			return null;
		}

		public override int GetAxisIndex( BaseAxis axis )
		{
			// Compares references, so only this joint's own axis objects match; any other axis
			// gives -1.
			if( axis == axis1 )
				return 1;
			if( axis == axis2 )
				return 2;
			if( axis == axis3 )
				return 3;
			return -1;
		}

		protected internal override void OnResetTransformFromModelDeclaration( Joint declarationJoint, ref Vec3 position, ref Quat rotation )
		{
			base.OnResetTransformFromModelDeclaration( declarationJoint, ref position, ref rotation );

			BallJoint joint = (BallJoint)declarationJoint;

			// The declared anchor is rotated and then offset by position. For example, identity
			// rotation, position (5,0,0) and declared anchor (1,0,0) give (6,0,0). Only axis1 and
			// axis2 are re-oriented here.
			Anchor = position + joint.Anchor * rotation;
			Axis1.Direction = joint.Axis1.Direction * rotation;
			Axis2.Direction = joint.Axis2.Direction * rotation;
		}

		/// <summary>
		/// Sets the target values for a drive mode.
		/// </summary>
		public virtual void PhysX_SetDrive( PhysX_Drive index, float spring, float damping, float forceLimit, bool acceleration )
		{
			// Base versions only log a warning naming the current driver. Being virtual, they can
			// be overridden by derived joints.
			Log.Warning( "UniversalJoint: PhysX_SetDrive: Drive is not supported on {0}.", PhysicsWorld.Instance.DriverName );
		}

		/// <summary>
		/// Gets the target values for a drive mode.
		/// </summary>
		public virtual void PhysX_GetDrive( PhysX_Drive index, out float spring, out float damping, out float forceLimit, out bool acceleration )
		{
			Log.Warning( "UniversalJoint: PhysX_GetDrive: Drive is not supported on {0}.", PhysicsWorld.Instance.DriverName );
			// The outputs are set to zero, false or identity so callers receive defined values
			// even though nothing was read.
			spring = 0;
			damping = 0;
			forceLimit = 0;
			acceleration = false;
		}

		/// <summary>
		/// Sets the target position for a joint drive.
		/// </summary>
		public virtual void PhysX_SetDrivePosition( Vec3 position, Quat rotation )
		{
			Log.Warning( "UniversalJoint: PhysX_SetDrivePosition: Drive is not supported on {0}.", PhysicsWorld.Instance.DriverName );
		}

		/// <summary>
		/// Gets the target position for a joint drive.
		/// </summary>
		public virtual void PhysX_GetDrivePosition( out Vec3 position, out Quat rotation )
		{
			Log.Warning( "UniversalJoint: PhysX_GetDrivePosition: Drive is not supported on {0}.", PhysicsWorld.Instance.DriverName );
			position = Vec3.Zero;
			rotation = Quat.Identity;
		}

		/// <summary>
		/// Sets the target velocity for a joint drive.
		/// </summary>
		public virtual void PhysX_SetDriveVelocity( Vec3 linear, Vec3 angular )
		{
			Log.Warning( "UniversalJoint: PhysX_SetDriveVelocity: Drive is not supported on {0}.", PhysicsWorld.Instance.DriverName );
		}

		/// <summary>
		/// Gets the target velocity for a joint drive.
		/// </summary>
		public virtual void PhysX_GetDriveVelocity( out Vec3 linear, out Vec3 angular )
		{
			Log.Warning( "UniversalJoint: PhysX_GetDriveVelocity: Drive is not supported on {0}.", PhysicsWorld.Instance.DriverName );
			linear = Vec3.Zero;
			angular = Vec3.Zero;
		}
	}
}
