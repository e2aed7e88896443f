/*
 * Implements a sphere collision shape defined by one radius around the shape's body-space
 * position. It supplies the volume, world-space bounds, point containment and distance tests and a
 * wireframe for debug drawing. It also extends the base copy, load and save with the radius.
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
	/// A sphere shape.
	/// </summary>
	public sealed class SphereShape : Shape
	{
		/// <summary>
		/// Default of 1 matches the value OnSave treats as unset.
		/// </summary>
		float radius = 1;

		///////////////////////////////////////////

		//constructor for internal use.
		internal SphereShape()
			: base( Type.Sphere )
		{
		}

		[LocalizedDisplayName( "Radius", "PhysicsSystem" )]
		[LocalizedDescription( "The radius of the sphere.", "PhysicsSystem" )]
		[LocalizedCategory( "Sphere", "PhysicsSystem" )]
		[RefreshProperties( RefreshProperties.Repaint )]
		[DefaultValue( 1.0f )]
		public float Radius
		{
			get { return radius; }
			set
			{
				if( Body.PushedToWorld )
					Log.Fatal( "Unable to change SphereShape.Radius while body is created in the world." );

				// The sign is dropped and zero becomes 0.01, so -2 gives 2 and 0 gives 0.01; the
				// stored radius is positive.
				value = Math.Abs( value );
				if( value == 0 )
					value = 0.01f;

				radius = value;

				// Volume depends on radius, so the cached volume and body mass are reset as well
				// as the bounds.
				NeedUpdateCachedVolumeAndBodyMass();

				//update cached shapes and body bounds
				Body._NeedUpdateCachedBounds();
			}
		}

		/////////////////////////////////////////

		public override string ToString()
		{
			string result = ToolsLocalization.Translate( "PhysicsSystem", "Sphere shape" );
			if( !string.IsNullOrEmpty( Name ) )
				result += ": " + Name;
			return result;
		}

		protected internal override void OnDebugRender( DebugGeometry debugGeometry, ref Mat4 bodyTransform, bool simpleGeometry )
		{
			Mat4 t = bodyTransform;
			// The shape's own transform is multiplied in only when it is not identity.
			if( !IsIdentityTransform )
				t *= GetTransform();

			//draw circles
			{
				// A step of PI/16 splits each circle into 32 segments, drawn as three great
				// circles in the XY, YZ and XZ planes.
				float smallAngleSeg = MathFunctions.PI / 16;

				for( float angle = 0; angle < 2 * MathFunctions.PI; angle += smallAngleSeg )
				{
					float sinElement = MathFunctions.Sin( angle );
					float cosElement = MathFunctions.Cos( angle );
					float sinElementEx = MathFunctions.Sin( angle + smallAngleSeg );
					float cosElementEx = MathFunctions.Cos( angle + smallAngleSeg );

					debugGeometry.AddLine( t * ( new Vec3( cosElement, sinElement, 0 ) * Radius ), t * ( new Vec3( cosElementEx, sinElementEx, 0 ) * Radius ) );
					debugGeometry.AddLine( t * ( new Vec3( 0, cosElement, sinElement ) * Radius ), t * ( new Vec3( 0, cosElementEx, sinElementEx ) * Radius ) );
					debugGeometry.AddLine( t * ( new Vec3( cosElement, 0, sinElement ) * Radius ), t * ( new Vec3( cosElementEx, 0, sinElementEx ) * Radius ) );
				}
			}
		}

		protected internal override bool OnIsContainsPoint( ref Vec3 localPosition )
		{
			// The comparison is strict, so points exactly on the surface are not contained.
			return localPosition.LengthSqr() < radius * radius;
		}

		protected internal override float OnGetPointDistance( ref Vec3 localPosition )
		{
			// Distance to the surface, clamped to 0 inside: a point 3 units out with radius 1
			// gives 2.
			float result = localPosition.Length() - radius;
			if( result < 0 )
				result = 0;
			return result;
		}

		public override void GetGlobalBounds( out Bounds bounds )
		{
			Vec3 position = Body._Position;

			// Only the offset needs rotating by the body rotation, since the sphere looks the same
			// from every orientation. For example, a body at the origin, offset (1,0,0) and radius
			// 1 give bounds (0,-1,-1) to (2,1,1).
			if( !IsIdentityTransform )
			{
				Vec3 localTranslation;
				Quat.Multiply( ref Body._Rotation, ref shapePosition, out localTranslation );
				position.X += localTranslation.X;
				position.Y += localTranslation.Y;
				position.Z += localTranslation.Z;
			}

			bounds = new Bounds( position - new Vec3( radius, radius, radius ), position + new Vec3( radius, radius, radius ) );
		}

		protected internal override void OnCopyDataFrom( Shape source )
		{
			base.OnCopyDataFrom( source );

			// The cast throws if source is not a SphereShape.
			var src = (SphereShape)source;
			Radius = src.radius;
		}

		protected internal override bool OnLoad( TextBlock block, string modelFileName )
		{
			if( !base.OnLoad( block, modelFileName ) )
				return false;

			//Radius
			if( block.IsAttributeExist( "radius" ) )
				Radius = float.Parse( block.GetAttribute( "radius" ) );

			return true;
		}

		protected internal override void OnSave( TextBlock block )
		{
			base.OnSave( block );

			//Radius
			if( Radius != 1 )
				block.SetAttribute( "radius", Radius.ToString() );
		}

		protected internal override float OnCalculateVolume()
		{
			// Four thirds of pi times the radius cubed; radius 1 gives about 4.19.
			return 4.0f / 3.0f * MathFunctions.PI * radius * radius * radius;
		}

	}
}
