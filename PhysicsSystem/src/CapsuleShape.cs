/*
 * Describes a capsule collision shape: a straight section of Length along the local Z axis, capped
 * by two hemispheres of Radius. The lengthLP field caches half the length for the geometry code.
 * Both property setters normalize their input and mark the cached volume, body mass and body
 * bounds stale, and copying and loading also go through them. Containment, distance and debug
 * drawing split space into the cap regions beyond ±lengthLP and the straight section between them.
 * World bounds are built from the two cap spheres.
 */
using System;
using System.ComponentModel;
using Engine.Utils;
using Engine.MathEx;
using Engine.FileSystem;
using Engine.EntitySystem;

namespace Engine.PhysicsSystem
{
	/// <summary>
	/// Defines a capsule body shape.
	/// </summary>
	public sealed class CapsuleShape : Shape
	{
		float length = 1;
		/// <summary>
		/// Half of length, kept in step by the Length setter; 0.5 matches the default length of 1.
		/// </summary>
		float lengthLP = .5f;
		float radius = 1;

		/// <summary>
		/// Internal usage. Allow create shape via function <see cref="Body.CreateShape"/>.
		/// </summary>
		internal CapsuleShape()
			: base( Type.Capsule )
		{
		}

		/// <summary>
		/// Gets or sets the length of the capsule.
		/// </summary>
		[DefaultValue( 1.0f )]
		[LocalizedDescription( "The length of the capsule.", "PhysicsSystem" )]
		[LocalizedDisplayName( "Length", "PhysicsSystem" )]
		[LocalizedCategory( "Capsule", "PhysicsSystem" )]
		[RefreshProperties( RefreshProperties.Repaint )]
		public float Length
		{
			get { return length; }
			set
			{
				// Size changes are meant to happen only before the body is pushed into the world;
				// Log.Fatal reports any later attempt.
				if( Body.PushedToWorld )
				{
					Log.Fatal( "Unable to change CapsuleShape.Length while body is created in the world." );
				}

				// Negative input is mirrored and zero becomes 0.01, so the length stays positive:
				// -2 becomes 2, and 0 becomes 0.01.
				value = Math.Abs( value );
				if( value == 0.0f )
					value = 0.01f;

				length = value;
				lengthLP = length * .5f;

				// Volume, mass and bounds are cached, so all three must be marked stale after any
				// size change.
				NeedUpdateCachedVolumeAndBodyMass();
				Body._NeedUpdateCachedBounds();
			}
		}

		/// <summary>
		/// Gets or sets the radius of the capsule.
		/// </summary>
		[DefaultValue( 1.0f )]
		[LocalizedDescription( "The radius of the capsule.", "PhysicsSystem" )]
		[LocalizedDisplayName( "Radius", "PhysicsSystem" )]
		[LocalizedCategory( "Capsule", "PhysicsSystem" )]
		[RefreshProperties( RefreshProperties.Repaint )]
		public float Radius
		{
			get { return radius; }
			set
			{
				if( Body.PushedToWorld )
				{
					Log.Fatal( "Unable to change CapsuleShape.Radius while body is created in the world." );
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
			string str = ToolsLocalization.Translate( "PhysicsSystem", "Capsule shape" );
			if( !string.IsNullOrEmpty( Name ) )
				str += ": " + Name;
			return str;
		}

		protected internal override void OnDebugRender( DebugGeometry debugGeometry, ref Mat4 bodyTransform, bool simpleGeometry )
		{
			// The shape's world pose is built from the body pose plus the shape's local offset and
			// rotation.
			Vec3 pos = Body.Position + Body.Rotation * Position;
			Quat rot = Body.Rotation * Rotation;

			Mat4 transform = new Mat4( rot.ToMat3(), pos );

			//draw cylinder
			float cubeSize1 = MathFunctions.PI / 8;
			// The step is π/8, and the bound stops half a step short of 2π to absorb float drift,
			// so exactly 16 side lines are drawn.
			for( float f = 0; f < MathFunctions.PI * 2 - cubeSize1 * .5f; f += cubeSize1 )
			{
				float sin = MathFunctions.Sin( f );
				float cos = MathFunctions.Cos( f );
				debugGeometry.AddLine( transform * new Vec3( cos * radius, sin * radius, lengthLP ), transform * new Vec3( cos * radius, sin * radius, -lengthLP ) );
			}

			//draw top and bottom half spheres
			for( int n = 0; n < 2; n++ )
			{
				// For n = 0 the cap sits at +lengthLP and the arc angles run from 0 to π, so sin
				// stays non-negative and the top dome is drawn. For n = 1 the π offset makes sin
				// negative, so the bottom dome is drawn at -lengthLP.
				for( float f = 0; f < MathFunctions.PI * 2 - cubeSize1 * .5f; f += cubeSize1 )
				{
					float angle = f + ( n != 0 ? MathFunctions.PI : 0 );
					float sin = MathFunctions.Sin( angle );
					float cos = MathFunctions.Cos( angle );
					float sin2 = MathFunctions.Sin( angle + cubeSize1 );
					float cos2 = MathFunctions.Cos( angle + cubeSize1 );

					Mat4 transform2 = transform * Mat4.FromTranslate( new Vec3( 0, 0, lengthLP * ( n != 0 ? -1 : 1 ) ) );

					debugGeometry.AddLine( transform2 * ( new Vec3( cos, sin, 0 ) * radius ), transform2 * ( new Vec3( cos2, sin2, 0 ) * radius ) );

					// Only the first 8 steps (half a turn) draw the vertical arcs in the YZ and XZ
					// planes, so each cap shows a dome rather than a full sphere.
					if( f < MathFunctions.PI - cubeSize1 * .5f )
					{
						debugGeometry.AddLine( transform2 * ( new Vec3( 0, cos, sin ) * radius ), transform2 * ( new Vec3( 0, cos2, sin2 ) * radius ) );
						debugGeometry.AddLine( transform2 * ( new Vec3( cos, 0, sin ) * radius ), transform2 * ( new Vec3( cos2, 0, sin2 ) * radius ) );
					}
				}
			}
		}

		protected internal override bool OnIsContainsPoint( ref Vec3 localPosition )
		{
			// Beyond either end, the point is tested against the sphere centred on that cap. With
			// radius 1 and length 1, the point (0,0,1.2) gives a delta of (0,0,0.7); 0.49 < 1, so
			// it is inside. The comparisons are strict, so points on the surface count as outside.
			if( localPosition.Z < -lengthLP )
			{
				Vec3 delta = localPosition + new Vec3( 0, 0, lengthLP );
				return delta.LengthSqr() < radius * radius;
			}
			else if( localPosition.Z > lengthLP )
			{
				Vec3 delta = localPosition - new Vec3( 0, 0, lengthLP );
				return delta.LengthSqr() < radius * radius;
			}

			// Between the caps, only the distance from the Z axis matters.
			return ( localPosition.ToVec2() ).LengthSqr() < radius * radius;
		}

		protected internal override float OnGetPointDistance( ref Vec3 localPosition )
		{
			float result;

			if( localPosition.Z < -lengthLP )
			{
				Vec3 delta = localPosition + new Vec3( 0, 0, lengthLP );
				result = delta.Length() - radius;
			}
			else if( localPosition.Z > lengthLP )
			{
				Vec3 delta = localPosition - new Vec3( 0, 0, lengthLP );
				result = delta.Length() - radius;
			}
			else
				result = ( localPosition.ToVec2() ).Length() - radius;

			// Points inside the capsule report 0 rather than a negative depth. With radius 1 and
			// length 1, the point (0,0,2) gives 1.5 - 1 = 0.5, and the origin gives 0.
			if( result < 0 )
				result = 0;

			return result;
		}

		public override void GetGlobalBounds( out Bounds bounds )
		{
			Vec3 pos = Body.Position;
			Quat rot = Body.Rotation;

			// The local offset is rotated by the body rotation and added to the body position only
			// when the shape transform is not identity.
			if( !IsIdentityTransform )
			{
				Vec3 b = Body.Rotation * shapePosition; pos.X += b.X; pos.Y += b.Y; pos.Z += b.Z;
				rot = rot * shapeRotation;
			}

			// p is the world-space half-axis. The bounds are the union of two boxes of half-size
			// radius around pos - p and pos + p. With identity rotation, origin, radius 1 and
			// length 1, b1 spans z -1.5..0.5 and b2 spans -0.5..1.5, giving a union of -1.5..1.5.
			Vec3 p; Vec3 v = new Vec3( 0, 0, lengthLP ); Quat.Multiply( ref rot, ref v, out p );

			float ptX = pos.X - p.X;
			float ptY = pos.Y - p.Y;
			float ptZ = pos.Z - p.Z;

			Bounds b1 = new Bounds( new Vec3( ptX - radius, ptY - radius, ptZ - radius ), new Vec3( ptX + radius, ptY + radius, ptZ + radius ) );

			ptX = pos.X + p.X;
			ptY = pos.Y + p.Y;
			ptZ = pos.Z + p.Z;

			Bounds b2 = new Bounds( new Vec3( ptX - radius, ptY - radius, ptZ - radius ), new Vec3( ptX + radius, ptY + radius, ptZ + radius ) );

			bounds = b1;
			bounds.Add( ref b2 );
		}

		protected internal override void OnCopyDataFrom( Shape source )
		{
			base.OnCopyDataFrom( source );

			// Assigning through the properties reruns normalization and cache invalidation. source
			// must be a CapsuleShape, or the as-cast yields null and the field read throws.
			Radius = ( source as CapsuleShape ).radius;
			Length = ( source as CapsuleShape ).length;
		}

		protected internal override bool OnLoad( TextBlock block, string modelFileName )
		{
			if( !base.OnLoad( block, modelFileName ) )
				return false;

			// Missing attributes keep the current values. float.Parse uses the current culture and
			// throws on malformed text.
			if( block.IsAttributeExist( "radius" ) )
				Radius = float.Parse( block.GetAttribute( "radius" ) );
			if( block.IsAttributeExist( "length" ) )
				Length = float.Parse( block.GetAttribute( "length" ) );

			return true;
		}

		protected internal override void OnSave( TextBlock block )
		{
			base.OnSave( block );

			// Values equal to the default 1 are not written, and OnLoad restores them by leaving
			// the default in place.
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
			// The straight section πr²h plus one full sphere 4/3πr³ formed by the two caps; radius
			// 1 and length 1 give about 3.14 + 4.19 = 7.33.
			return ( MathFunctions.PI * r2 * h ) + ( MathFunctions.PI * r2 * r * 4.0f / 3 );
		}
	}
}
