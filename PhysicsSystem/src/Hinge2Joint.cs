/*
 * Holds the driver-independent state of a joint with one anchor point and two rotation axes, and
 * hands each axis this joint through _InitInternal in the constructor. Editors, copying and
 * loading set the anchor through the Anchor property. Driver subclasses push live values back
 * through UpdateDataFromLibrary, which writes the fields directly. OnLoad and OnSave use the same
 * "anchor" attribute and "axis1"/"axis2" child blocks, so saved data reads back unchanged.
 * OnResetTransformFromModelDeclaration places a declaration joint's local anchor and axes into the
 * world, and the axes are numbered 1 and 2 for index lookups.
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
	/// Defines a hinge2 joint.
	/// </summary>
	public abstract class Hinge2Joint : Joint
	{
		Vec3 anchor;

		RotationAxis axis1;
		RotationAxis axis2;

		////////////////////////////////////////////////////////////////////////////////////////////////////

		protected Hinge2Joint( Body body1, Body body2, RotationAxis axis1, RotationAxis axis2 )
			: base( Type.Hinge2, body1, body2 )
		{
			this.axis1 = axis1;
			axis1._InitInternal( this );

			this.axis2 = axis2;
			axis2._InitInternal( this );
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
					Log.Fatal( "BallJoint: Unable to change Hinge2Joint.Anchor property while joint is created in the world." );
				anchor = value;
			}
		}

		[LocalizedCategory( "General", "PhysicsSystem" )]
		[TypeConverter( typeof( ExpandableObjectConverter ) )]
		[LocalizedDisplayName( "Axis1", "PhysicsSystem" )]
		[LocalizedDescription( "Specifies first rotational axis this joint.", "PhysicsSystem" )]
		public RotationAxis Axis1
		{
			get { return axis1; }
		}

		[LocalizedCategory( "General", "PhysicsSystem" )]
		[TypeConverter( typeof( ExpandableObjectConverter ) )]
		[LocalizedDisplayName( "Axis2", "PhysicsSystem" )]
		[LocalizedDescription( "Specifies second rotational axis this joint.", "PhysicsSystem" )]
		public RotationAxis Axis2
		{
			get { return axis2; }
		}

		public override string ToString()
		{
			string s = ToolsLocalization.Translate( "PhysicsSystem", "Hinge2 joint" );
			if( !string.IsNullOrEmpty( Name ) )
				s += ": " + Name;
			return s;
		}

		public override Vec3 GetPosition()
		{
			if( Broken )
				return Body1.Position;
			return Anchor;
		}

		/// <summary>
		/// Writes the backing fields instead of the Anchor and Direction properties, so values read
		/// back from the driver while the joint is in the world do not trip the PushedToWorld check
		/// on the Anchor setter.
		/// </summary>
		protected void UpdateDataFromLibrary( ref Vec3 anchor, ref Vec3 axis1Direction, ref Vec3 axis2Direction )
		{
			this.anchor = anchor;
			axis1.direction = axis1Direction;
			axis2.direction = axis2Direction;
		}

		protected internal override void OnCopyDataFrom( Joint source )
		{
			base.OnCopyDataFrom( source );

			// The source must be a Hinge2Joint; any other joint type makes this cast throw.
			var source2 = (Hinge2Joint)source;
			Anchor = source2.anchor;
			Axis1._CopyDataFromInternal( source2.Axis1 );
			Axis2._CopyDataFromInternal( source2.Axis2 );
		}

		protected internal override bool OnLoad( TextBlock block, string modelFileName )
		{
			if( !base.OnLoad( block, modelFileName ) )
				return false;

			// A missing "anchor" attribute or a missing axis child block leaves the current value
			// as it is. The first axis that fails to load makes the whole load return false,
			// before any later axis is read.
			if( block.IsAttributeExist( "anchor" ) )
				Anchor = Vec3.Parse( block.GetAttribute( "anchor" ) );

			var axis1Block = block.FindChild( "axis1" );
			if( axis1Block != null && !Axis1._LoadInternal( axis1Block, modelFileName ) )
				return false;

			var axis2Block = block.FindChild( "axis2" );
			if( axis2Block != null && !Axis2._LoadInternal( axis2Block, modelFileName ) )
				return false;

			return true;
		}

		protected internal override void OnSave( TextBlock block )
		{
			base.OnSave( block );

			block.SetAttribute( "anchor", Anchor.ToString() );

			var axis1Block = block.AddChild( "axis1" );
			Axis1._SaveInternal( axis1Block );

			var axis2Block = block.AddChild( "axis2" );
			Axis2._SaveInternal( axis2Block );
		}

		////////////////////////////////////////////////////////////////////////////////////////////////////

		protected override void OnDebugRender( DebugGeometry debugGeometry, float timeInterpolate, float alpha, bool simpleGeometry, bool specialColorEnabled, ref ColorValue specialColor )
		{
			base.OnDebugRender( debugGeometry, timeInterpolate, alpha, simpleGeometry, specialColorEnabled, ref specialColor );

			if( !Broken )
			{
				var anchor2 = Anchor;
				Vec3 axisSize;

				// Each line is centred on the anchor and spans Direction times one. For example,
				// direction (0,0,1) at anchor (2,0,0) gives a line from (2,0,-0.5) to (2,0,0.5).
				axisSize = Axis1.Direction * .5f;
				debugGeometry.AddLine( anchor2 - axisSize, anchor2 + axisSize );

				axisSize = Axis2.Direction * .5f;
				debugGeometry.AddLine( anchor2 - axisSize, anchor2 + axisSize );
			}
		}

		////////////////////////////////////////////////////////////////////////////////////////////////////

		public override BaseAxis GetAxisByIndex( int index )
		{
			// Axis indices are 1-based, so 0, 3 or any other value returns null.
			if( index == 1 )
				return axis1;
			if( index == 2 )
				return axis2;
			return null;
		}

		public override int GetAxisIndex( BaseAxis axis )
		{
			if( axis == axis1 )
				return 1;
			if( axis == axis2 )
				return 2;
			return -1;
		}

		/// <summary>
		/// The base version only logs a fatal error naming the active driver. A driver that
		/// supports suspension must override it.
		/// </summary>
		public virtual void SetODESuspension( float erp, float cfm )
		{
			Log.Fatal( "Hinge2Joint: SetODESuspension are not implemented for \"{0}\" physics library.", PhysicsWorld.Instance.DriverName );
		}

		protected internal override void OnResetTransformFromModelDeclaration( Joint declarationJoint, ref Vec3 position, ref Quat rotation )
		{
			base.OnResetTransformFromModelDeclaration( declarationJoint, ref position, ref rotation );

			var declarationHinge2Joint = (Hinge2Joint)declarationJoint;
			// The declaration's anchor is local, so it is rotated and then offset by position.
			// With an identity rotation and position (0,5,0), an anchor of (1,0,0) becomes
			// (1,5,0). Directions are only rotated.
			Anchor = position + declarationHinge2Joint.Anchor * rotation;
			Axis1.Direction = declarationHinge2Joint.Axis1.Direction * rotation;
			Axis2.Direction = declarationHinge2Joint.Axis2.Direction * rotation;
		}
	}
}
