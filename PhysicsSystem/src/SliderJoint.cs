/*
 * Serves as the abstract base for slider joints with one TranslationAxis. The axis is bound to the
 * joint at construction and exposed as axis index 1. It adds axis copy, load, save and debug
 * drawing on top of Joint's own handling, and subclasses push the backend's axis direction back in
 * through UpdateDataFromLibrary.
 */
using System;
using System.ComponentModel;
using Engine;
using Engine.MathEx;
using Engine.Utils;
using Engine.FileSystem;

namespace Engine.PhysicsSystem
{
	/// <summary>
	/// Defines a slider joint are constrained to prevent rotation between the bodies.
	/// </summary>
	public abstract class SliderJoint : Joint
	{
		TranslationAxis axis;

		/////////////////////////////////////////

		protected SliderJoint( Body body1, Body body2, TranslationAxis axis )
			: base( Type.Slider, body1, body2 )
		{
			this.axis = axis;
			// Binds the axis back to this joint so the axis can refer to its owner.
			axis._InitInternal( this );
		}

		[LocalizedDescription( "Specifies rotational axis this joint.", "PhysicsSystem" )]
		[LocalizedCategory( "General", "PhysicsSystem" )]
		[TypeConverter( typeof( ExpandableObjectConverter ) )]
		[LocalizedDisplayName( "Axis", "PhysicsSystem" )]
		public TranslationAxis Axis
		{
			get { return axis; }
		}

		///////////////////////////////////////////

		public override string ToString()
		{
			string result = ToolsLocalization.Translate( "PhysicsSystem", "Slider joint" );
			if( !string.IsNullOrEmpty( Name ) )
				result += ": " + Name;
			return result;
		}

		public override Vec3 GetPosition()
		{
			// A broken joint reports only body1's position; otherwise the midpoint, e.g. bodies at
			// (0,0,0) and (2,0,0) give (1,0,0).
			if( Broken )
				return Body1.Position;
			else
				return ( Body1.Position + Body2.Position ) * 0.5f;
		}

		///////////////////////////////////////////

		protected void UpdateDataFromLibrary( ref Vec3 axisDirection )
		{
			// Writes the field directly rather than going through a setter.
			axis.direction = axisDirection;
		}

		protected internal override void OnCopyDataFrom( Joint source )
		{
			base.OnCopyDataFrom( source );

			// The cast throws if source is not a SliderJoint, so copies must be made between
			// joints of the same kind.
			var src = (SliderJoint)source;
			Axis._CopyDataFromInternal( src.Axis );
		}

		protected internal override bool OnLoad( TextBlock block, string modelFileName )
		{
			if( !base.OnLoad( block, modelFileName ) )
				return false;

			//Axis
			TextBlock axisBlock = block.FindChild( "axis" );
			// Without an "axis" child the axis keeps the state it was constructed with; a failing
			// axis load aborts the whole load.
			if( axisBlock != null )
			{
				if( !Axis._LoadInternal( axisBlock, modelFileName ) )
					return false;
			}

			return true;
		}

		protected internal override void OnSave( TextBlock block )
		{
			base.OnSave( block );

			//Axis
			TextBlock axisBlock = block.AddChild( "axis" );
			Axis._SaveInternal( axisBlock );
		}

		protected override void OnDebugRender( DebugGeometry debugGeometry, float timeInterpolate, float alpha, bool simpleGeometry, bool specialColorEnabled, ref ColorValue specialColor )
		{
			base.OnDebugRender( debugGeometry, timeInterpolate, alpha, simpleGeometry, specialColorEnabled, ref specialColor );

			//display limit
			if( !Broken )
			{
				Vec3 origin = GetPosition();
				// Draws a segment centred on GetPosition along the axis direction, as long as
				// Direction itself is.
				Vec3 offset = Axis.Direction * 0.5f;
				debugGeometry.AddLine( origin - offset, origin + offset );
			}
		}

		public override BaseAxis GetAxisByIndex( int index )
		{
			// Only index 1 maps to the axis; any other index gives null, matching GetAxisIndex's 1
			// or -1.
			if( index == 1 )
				return Axis;
			else
				return null;
		}

		public override int GetAxisIndex( BaseAxis axis )
		{
			if( Axis == axis )
				return 1;
			else
				return -1;
		}

		public override bool IsStability()
		{
			return true;
		}

	}
}
