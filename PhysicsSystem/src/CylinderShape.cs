/*
 * Describes a cylinder collision shape of Radius around the local Z axis, spanning Length and
 * centred on the origin. Both setters normalize their values and mark the cached volume, body mass
 * and body bounds stale; copying and loading go through those setters. Debug drawing and world
 * bounds both combine the body pose with the shape's local transform when that transform is not
 * identity. Bounds come from rotating the local box. Saving writes only attributes that differ
 * from the default of 1.
 */
using System;
using Engine.Utils;
using Engine.MathEx;
using Engine.FileSystem;
using Engine.EntitySystem;
using System.ComponentModel;

namespace Engine.PhysicsSystem
{
	/// <summary>
	/// Defines a cylinder body shape.
	/// </summary>
	public sealed class CylinderShape : Shape
	{
		float length = 1;
		float radius = 1;

		/// <summary>
		/// Internal usage. Allow create shape via function <see cref="Body.CreateShape"/>.
		/// </summary>
		internal CylinderShape()
			: base( Type.Cylinder )
		{
		}

		/// <summary>
		/// Gets or sets the length of the cylinder.
		/// </summary>
		[DefaultValue( 1.0f )]
		[LocalizedDescription( "The length of the cylinder.", "PhysicsSystem" )]
		[LocalizedDisplayName( "Length", "PhysicsSystem" )]
		[LocalizedCategory( "Cylinder", "PhysicsSystem" )]
		[RefreshProperties( RefreshProperties.Repaint )]
		public float Length
		{
			get { return length; }
			set
			{
				// Resizing is expected before the body is pushed into the world; Log.Fatal reports
				// any other case.
				if( Body.PushedToWorld )
				{
					Log.Fatal( "Unable to change CylinderShape.Length while body is created in the world." );
				}

				// Mirrors negative values and lifts zero to 0.01, so the length is always
				// positive: -3 becomes 3.
				value = Math.Abs( value );
				if( value == 0.0f )
					value = 0.01f;

				length = value;

				// Marks the cached volume, mass and body bounds stale so they are recomputed from
				// the new size.
				NeedUpdateCachedVolumeAndBodyMass();
				Body._NeedUpdateCachedBounds();
			}
		}

		/// <summary>
		/// Gets or sets the radius of the cylinder.
		/// </summary>
		[DefaultValue( 1.0f )]
		[LocalizedDescription( "The radius of the cylinder.", "PhysicsSystem" )]
		[LocalizedDisplayName( "Radius", "PhysicsSystem" )]
		[LocalizedCategory( "Cylinder", "PhysicsSystem" )]
		[RefreshProperties( RefreshProperties.Repaint )]
		public float Radius
		{
			get { return radius; }
			set
			{
				if( Body.PushedToWorld )
				{
					Log.Fatal( "Unable to change CylinderShape.Radius while body is created in the world." );
				}

				value = Math.Abs( value );
				if( value == 0.0f )
					value = 0.01f;

				radius = value;

				NeedUpdateCachedVolumeAndBodyMass();
				Body._NeedUpdateCachedBounds();
			}
		}

		public override string ToString()
		{
			string str = ToolsLocalization.Translate( "PhysicsSystem", "Cylinder shape" );
			if( !string.IsNullOrEmpty( Name ) )
				str += ": " + Name;
			return str;
		}

		protected internal override void OnDebugRender( DebugGeometry debugGeometry, ref Mat4 bodyTransform, bool simpleGeometry )
		{
			// bodyTransform already carries the body pose; the shape's local transform is
			// multiplied in only when it is not identity.
			Mat4 transform = bodyTransform;
			if( !IsIdentityTransform )
				transform *= GetTransform();

			// simpleGeometry switches the step from π/8 to π/2, which gives 4 side lines and
			// 4-segment end circles instead of 16. The loop bound stops half a step early so float
			// drift cannot add an extra pass.
			float cubeSize1 = simpleGeometry ? MathFunctions.PI / 2 : MathFunctions.PI / 8;
			for( float f = 0; f < MathFunctions.PI * 2 - cubeSize1 * .5f; f += cubeSize1 )
			{
				float sin = MathFunctions.Sin( f );
				float cos = MathFunctions.Cos( f );
				debugGeometry.AddLine( transform * new Vec3( cos * Radius, sin * Radius, Length * .5f ), transform * new Vec3( cos * Radius, sin * Radius, -Length * .5f ) );
			}

			for( int n = 0; n < 2; n++ )
			{
				for( float f = 0; f < MathFunctions.PI * 2 - cubeSize1 * .5f; f += cubeSize1 )
				{
					// The π offset on the second end only moves the circle's start point; each end
					// still gets a full circle, at +Length/2 and -Length/2.
					float angle = f + ( n != 0 ? MathFunctions.PI : 0 );
					float sin = MathFunctions.Sin( angle );
					float cos = MathFunctions.Cos( angle );
					float sin2 = MathFunctions.Sin( angle + cubeSize1 );
					float cos2 = MathFunctions.Cos( angle + cubeSize1 );

					Mat4 transform2 = transform * Mat4.FromTranslate( new Vec3( 0, 0, Length * .5f * ( n != 0 ? -1 : 1 ) ) );

					debugGeometry.AddLine( transform2 * ( new Vec3( cos, sin, 0 ) * Radius ), transform2 * ( new Vec3( cos2, sin2, 0 ) * Radius ) );
				}
			}
		}

		protected internal override bool OnIsContainsPoint( ref Vec3 localPosition )
		{
			Log.Warning( "CylinderShape.IsContainsPoint() not implemented." );
			return false;
		}

		protected internal override float OnGetPointDistance( ref Vec3 localPosition )
		{
			Log.Warning( "CylinderShape.GetPointDistance() not implemented." );
			return 10000;
		}

		public override void GetGlobalBounds( out Bounds bounds )
		{
			Vec3 pos = Body.Position;
			Quat rot = Body.Rotation;

			if( !IsIdentityTransform )
			{
				Vec3 b = Body.Rotation * shapePosition; pos.X += b.X; pos.Y += b.Y; pos.Z += b.Z;
				rot = rot * shapeRotation;
			}

			Mat3 rotMat;
			rot.ToMat3( out rotMat );

			// The local box spans ±radius in X and Y and ±half the length in Z. Box applies the
			// rotation and centre, and ToBounds returns its axis-aligned world enclosure.
			Bounds bounds2 = new Bounds( new Vec3( -radius, -radius, -length * .5f ), new Vec3( radius, radius, length * .5f ) );
			Box box = new Box( ref bounds2, ref pos, ref rotMat );
			bounds = box.ToBounds();
		}

		protected internal override void OnCopyDataFrom( Shape source )
		{
			base.OnCopyDataFrom( source );

			// Going through the properties reapplies the clamps and invalidation. source must be a
			// CylinderShape, or the as-cast yields null and the field read throws.
			Radius = ( source as CylinderShape ).radius;
			Length = ( source as CylinderShape ).length;
		}

		protected internal override bool OnLoad( TextBlock block, string modelFileName )
		{
			if( !base.OnLoad( block, modelFileName ) )
				return false;

			// Absent attributes leave the current value unchanged. float.Parse uses the current
			// culture and throws on malformed text.
			if( block.IsAttributeExist( "radius" ) )
				Radius = float.Parse( block.GetAttribute( "radius" ) );
			if( block.IsAttributeExist( "length" ) )
				Length = float.Parse( block.GetAttribute( "length" ) );

			return true;
		}

		protected internal override void OnSave( TextBlock block )
		{
			base.OnSave( block );

			// Defaults of 1 are not written, which matches OnLoad leaving them unchanged.
			if( Radius != 1 )
				block.SetAttribute( "radius", Radius.ToString() );
			if( Length != 1 )
				block.SetAttribute( "length", Length.ToString() );
		}

		protected internal override float OnCalculateVolume()
		{
			var r = Radius;
			var h = Length;
			var r2 = r * r;
			// πr²h; radius 1 and length 2 give 2π, about 6.28.
			return MathFunctions.PI * r2 * h;
		}
	}
}
