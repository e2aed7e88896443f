/*
 * Holds the anchor point and two rotation axes of a rotational joint between two bodies, and
 * handles copying, text loading and saving, debug drawing, axis lookup by index and repositioning
 * from a model declaration. The constructor binds both axes to this joint. Anchor can change only
 * while the joint is not pushed to the world, and copying, loading and resetting from a
 * declaration all write through that setter, so they belong before the joint enters the world.
 * UpdateDataFromLibrary is the path back from the physics library and writes the fields directly.
 * The drive methods only log a warning and return defaults unless a derived class overrides them.
 */
using System;
using System.ComponentModel;
using Engine.FileSystem;
using Engine.Utils;
using Engine.MathEx;

namespace Engine.PhysicsSystem
{
	/// <summary>
	/// Represents a rotational joint between two bodies. (core class)
	/// </summary>
	public abstract class UniversalJoint : Joint
	{
		/// <summary>
		/// Stored exactly as assigned. GetPosition returns it while the joint is unbroken, and
		/// OnResetTransformFromModelDeclaration fills it with a transformed point.
		/// </summary>
		Vec3 localAnchor;

		/// <summary>
		/// Only the constructor assigns these fields, so each axis object stays with this joint for
		/// its lifetime. Later code changes only their contents, such as direction.
		/// </summary>
		RotationAxis axis1;
		RotationAxis axis2;

		/////////////////////////////////////////

		protected UniversalJoint( Body body1, Body body2, RotationAxis axis1, RotationAxis axis2 )
			: base( Type.Universal, body1, body2 )
		{
			//init axis1
			this.axis1 = axis1;
			// Links the passed axis back to this joint. The parameter is the same object just
			// stored in the field.
			axis1._InitInternal( this );
			//init axis2
			this.axis2 = axis2;
			axis2._InitInternal( this );
		}

		/// <summary>
		/// Specifies the anchor point where the two bodies are attached.
		/// </summary>
		[LocalizedDisplayName( "Anchor", "PhysicsSystem" )]
		[LocalizedCategory( "General", "PhysicsSystem" )]
		[LocalizedDescription( "Specifies the point where the two bodies are attached.", "PhysicsSystem" )]
		public Vec3 Anchor
		{
			get { return localAnchor; }
			set
			{
				// Changing the anchor of a joint already in the world is reported as fatal,
				// because the value is not passed on to a created joint here.
				if( PushedToWorld )
					Log.Fatal( "BallJoint: Unable to change UniversalJoint.Anchor property while joint is created in the world." );
				localAnchor = value;
			}
		}

		/// <summary>
		/// Gets the rotational axis1 this joint.
		/// </summary>
		[LocalizedDisplayName( "Axis1", "PhysicsSystem" )]
		[TypeConverter( typeof( ExpandableObjectConverter ) )]
		[LocalizedDescription( "Specifies first rotational axis this joint.", "PhysicsSystem" )]
		[LocalizedCategory( "General", "PhysicsSystem" )]
		public RotationAxis Axis1
		{
			get { return axis1; }
		}

		/// <summary>
		/// Gets the rotational axis2 this joint.
		/// </summary>
		[LocalizedCategory( "General", "PhysicsSystem" )]
		[LocalizedDescription( "Specifies second rotational axis this joint.", "PhysicsSystem" )]
		[TypeConverter( typeof( ExpandableObjectConverter ) )]
		[LocalizedDisplayName( "Axis2", "PhysicsSystem" )]
		public RotationAxis Axis2
		{
			get { return axis2; }
		}

		/// <summary>
		/// Returns a <see cref="System.String"/> that represents this joint.
		/// </summary>
		/// <returns><see cref="System.String"/> that represents this joint.</returns>
		public override string ToString()
		{
			// The localized label gets the name appended, so a joint named "Hinge" yields
			// "Universal joint: Hinge" when no translation applies.
			string s = ToolsLocalization.Translate( "PhysicsSystem", "Universal joint" );

			//add name
			if( !string.IsNullOrEmpty( Name ) )
				s += ": " + Name;

			return s;
		}

		/// <summary>
		/// Returns an approximate position of a joint.
		/// </summary>
		/// <returns>An approximate position of a joint.</returns>
		public override Vec3 GetPosition()
		{
			// A broken joint no longer links the bodies at its anchor, so the first body's
			// position stands in as its location.
			if( Broken )
				return Body1.Position;
			return Anchor;
		}

		/// <summary>
		/// Assigns fields directly and skips the Anchor setter's PushedToWorld check, so state read
		/// back from the library can be stored while the joint is in the world.
		/// </summary>
		protected void UpdateDataFromLibrary( ref Vec3 anchor, ref Vec3 axis1Direction,
			ref Vec3 axis2Direction )
		{
			localAnchor = anchor;
			axis1.direction = axis1Direction;
			axis2.direction = axis2Direction;
		}

		protected internal override void OnCopyDataFrom( Joint source )
		{
			base.OnCopyDataFrom( source );

			//set data
			UniversalJoint src = (UniversalJoint)source;
			// Goes through the setter, so copying into a joint already in the world triggers the
			// fatal log.
			Anchor = src.localAnchor;

			Axis1._CopyDataFromInternal( src.Axis1 );
			Axis2._CopyDataFromInternal( src.Axis2 );
		}

		protected internal override bool OnLoad( TextBlock block, string modelFileName )
		{
			if( !base.OnLoad( block, modelFileName ) )
				return false;

			// A missing attribute or axis block keeps the current value. A failing axis load stops
			// loading and returns false.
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

			return true;
		}

		protected internal override void OnSave( TextBlock block )
		{
			base.OnSave( block );

			// Written as text that the Vec3.Parse call in OnLoad reads back.
			block.SetAttribute( "anchor", Anchor.ToString() );

			TextBlock axis1Block = block.AddChild( "axis1" );
			Axis1._SaveInternal( axis1Block );

			TextBlock axis2Block = block.AddChild( "axis2" );
			Axis2._SaveInternal( axis2Block );
		}

		protected override void OnDebugRender( DebugGeometry debugGeometry, float timeInterpolate,
			float alpha, bool simpleGeometry, bool specialColorEnabled,
			ref ColorValue specialColor )
		{
			base.OnDebugRender( debugGeometry, timeInterpolate, alpha, simpleGeometry,
				specialColorEnabled, ref specialColor );

			if( !Broken )
			{
				Vec3 anchor = Anchor;

				// The line runs half the direction each way from the anchor, so its total length
				// equals the direction's length. A unit axis gives a line one unit long centred on
				// the anchor.
				Vec3 offset = Axis1.Direction * .5f;
				debugGeometry.AddLine( anchor - offset, anchor + offset );

				offset = Axis2.Direction * .5f;
				debugGeometry.AddLine( anchor - offset, anchor + offset );
			}
		}

		public override BaseAxis GetAxisByIndex( int index )
		{
			// Axis indices start at 1. Any other index, including 0, yields null.
			if( index == 1 )
				return Axis1;
			else if( index == 2 )
				return Axis2;
			return null;
		}

		public override int GetAxisIndex( BaseAxis axis )
		{
			if( axis == Axis1 )
				return 1;
			else if( axis == Axis2 )
				return 2;
			// An axis belonging to another joint yields -1.
			return -1;
		}

		protected internal override void OnResetTransformFromModelDeclaration(
			Joint declarationJoint, ref Vec3 position, ref Quat rotation )
		{
			base.OnResetTransformFromModelDeclaration( declarationJoint, ref position,
				ref rotation );

			UniversalJoint declaration = (UniversalJoint)declarationJoint;

			// The declared anchor is rotated and then offset by position. For example, anchor
			// (1,0,0) with identity rotation and position (0,0,5) becomes (1,0,5). Axis directions
			// are only rotated, never offset.
			Anchor = position + declaration.Anchor * rotation;
			Axis1.Direction = declaration.Axis1.Direction * rotation;
			Axis2.Direction = declaration.Axis2.Direction * rotation;
		}

		/////////////////////////////////////////

		public enum PhysX_Drive
		{
			X,
			Y,
			Z,
			Swing,
			Twist,
			Slerp,
		}

		public virtual void PhysX_SetDrive( PhysX_Drive index, float spring, float damping,
			float forceLimit, bool acceleration )
		{
			// This base version ignores its arguments and names the active driver in the warning.
			Log.Warning( "UniversalJoint: PhysX_SetDrive: Drive is not supported on {0}.",
				PhysicsWorld.Instance.DriverName );
		}

		public virtual void PhysX_GetDrive( PhysX_Drive index, out float spring,
			out float damping, out float forceLimit, out bool acceleration )
		{
			Log.Warning( "UniversalJoint: PhysX_GetDrive: Drive is not supported on {0}.",
				PhysicsWorld.Instance.DriverName );
			// The out values are zeroed so that callers still get defined results when no drive
			// exists.
			spring = 0;
			damping = 0;
			forceLimit = 0;
			acceleration = false;
		}

		public virtual void PhysX_SetDrivePosition( Vec3 position, Quat rotation )
		{
			Log.Warning( "UniversalJoint: PhysX_SetDrivePosition: Drive is not supported on {0}.",
				PhysicsWorld.Instance.DriverName );
		}

		public virtual void PhysX_GetDrivePosition( out Vec3 position, out Quat rotation )
		{
			Log.Warning( "UniversalJoint: PhysX_GetDrivePosition: Drive is not supported on {0}.",
				PhysicsWorld.Instance.DriverName );
			// A zero position and identity rotation describe no drive offset.
			position = Vec3.Zero;
			rotation = Quat.Identity;
		}

		public virtual void PhysX_SetDriveVelocity( Vec3 linear, Vec3 angular )
		{
			Log.Warning( "UniversalJoint: PhysX_SetDriveVelocity: Drive is not supported on {0}.",
				PhysicsWorld.Instance.DriverName );
		}

		public virtual void PhysX_GetDriveVelocity( out Vec3 linear, out Vec3 angular )
		{
			Log.Warning( "UniversalJoint: PhysX_GetDriveVelocity: Drive is not supported on {0}.",
				PhysicsWorld.Instance.DriverName );
			linear = Vec3.Zero;
			angular = Vec3.Zero;
		}
	}
}
