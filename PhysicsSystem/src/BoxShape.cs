using System;
using System.ComponentModel;
using Engine.MathEx;
using Engine.Utils;
using Engine.FileSystem;

namespace Engine.PhysicsSystem
{
	/// <summary>
	/// A box shape, centred on its position, with its sizes along its local axes.
	/// </summary>
	public sealed class BoxShape : Shape
	{
		/// <summary>
		/// 1 1 1 matches the DefaultValue below and the value OnSave leaves out.
		/// </summary>
		Vec3 dimensions = new Vec3( 1, 1, 1 );

		/// <summary>
		/// Internal usage. Allow create shape via function <see cref="Body.CreateShape"/>.
		/// </summary>
		internal BoxShape()
			: base( Type.Box )
		{
		}

		[LocalizedDisplayName( "Dimensions", "PhysicsSystem" )]
		[LocalizedDescription( "The sizes of the box.", "PhysicsSystem" )]
		[LocalizedCategory( "Box", "PhysicsSystem" )]
		[DefaultValue( typeof( Vec3 ), "1 1 1" )]
		[RefreshProperties( RefreshProperties.Repaint )]
		public Vec3 Dimensions
		{
			get { return dimensions; }
			set
			{
				// Sizes may only change while the body is out of the world.
				if( Body.PushedToWorld )
					Log.Fatal( "Unable to change BoxShape.Dimensions while body is created in the world." );

				// Like the other shapes' sizes: negative sizes keep their magnitude and zero becomes
				// 0.01.
				for( int n = 0; n < 3; n++ )
				{
					value[ n ] = Math.Abs( value[ n ] );
					if( value[ n ] == 0 )
						value[ n ] = 0.01f;
				}
				dimensions = value;

				// Volume, mass and bounds all derive from the size, so every change marks them
				// stale.
				NeedUpdateCachedVolumeAndBodyMass();
				Body._NeedUpdateCachedBounds();
			}
		}

		public override string ToString()
		{
			string str = ToolsLocalization.Translate( "PhysicsSystem", "Box shape" );
			if( !string.IsNullOrEmpty( Name ) )
				str += ": " + Name;
			return str;
		}

		protected internal override void OnDebugRender( DebugGeometry debugGeometry, ref Mat4 bodyTransform, bool simpleGeometry )
		{
			// The shape's own transform is applied after the body transform.
			Mat4 t = bodyTransform;
			if( !IsIdentityTransform )
				t *= GetTransform();

			// The 12 edges: from each corner along each axis where that coordinate is negative.
			Vec3 half = dimensions * .5f;
			// Example: corner 0 draws three edges and corner 7 none, so each edge is drawn once.
			for( int corner = 0; corner < 8; corner++ )
			{
				Vec3 p = new Vec3( ( corner & 1 ) != 0 ? half.X : -half.X, ( corner & 2 ) != 0 ? half.Y : -half.Y, ( corner & 4 ) != 0 ? half.Z : -half.Z );
				for( int axis = 0; axis < 3; axis++ )
				{
					if( ( corner & ( 1 << axis ) ) != 0 )
						continue;
					Vec3 p2 = p;
					p2[ axis ] = half[ axis ];
					debugGeometry.AddLine( t * p, t * p2 );
				}
			}
		}

		protected internal override bool OnIsContainsPoint( ref Vec3 localPosition )
		{
			Vec3 half = dimensions * .5f;
			// Strict comparison: a point on the surface counts as outside.
			return Math.Abs( localPosition.X ) < half.X && Math.Abs( localPosition.Y ) < half.Y && Math.Abs( localPosition.Z ) < half.Z;
		}

		protected internal override float OnGetPointDistance( ref Vec3 localPosition )
		{
			// The distance to the nearest point of the box; zero inside.
			Vec3 outside = Vec3.Zero;
			for( int n = 0; n < 3; n++ )
				outside[ n ] = Math.Max( Math.Abs( localPosition[ n ] ) - dimensions[ n ] * .5f, 0 );
			// Example: dimensions 2 2 2 and point (2, 2, 0) leave (1, 1, 0) outside, a distance of
			// about 1.414.
			return outside.Length();
		}

		public override void GetGlobalBounds( out Bounds bounds )
		{
			Vec3 pos = Body.Position;
			Quat rot = Body.Rotation;
			if( !IsIdentityTransform )
			{
				// The shape offset is turned by the body rotation before it is added.
				pos += rot * shapePosition;
				rot = rot * shapeRotation;
			}

			Mat3 rotMat;
			rot.ToMat3( out rotMat );
			// The bounds enclose the rotated box, so they are larger than the box unless it is
			// axis-aligned.
			Bounds localBounds = new Bounds( dimensions * -.5f, dimensions * .5f );
			Box box = new Box( ref localBounds, ref pos, ref rotMat );
			bounds = box.ToBounds();
		}

		protected internal override void OnCopyDataFrom( Shape source )
		{
			base.OnCopyDataFrom( source );
			// Goes through the setter so the size is normalized and the caches are marked stale.
			Dimensions = ( (BoxShape)source ).dimensions;
		}

		protected internal override bool OnLoad( TextBlock block, string modelFileName )
		{
			if( !base.OnLoad( block, modelFileName ) )
				return false;
			if( block.IsAttributeExist( "dimensions" ) )
				Dimensions = Vec3.Parse( block.GetAttribute( "dimensions" ) );
			return true;
		}

		protected internal override void OnSave( TextBlock block )
		{
			base.OnSave( block );
			// The default is not written; OnLoad keeps 1 1 1 when the attribute is absent.
			if( Dimensions != new Vec3( 1, 1, 1 ) )
				block.SetAttribute( "dimensions", Dimensions.ToString() );
		}

		protected internal override float OnCalculateVolume()
		{
			// Never zero, since the setter keeps each size at 0.01 or more.
			return dimensions.X * dimensions.Y * dimensions.Z;
		}
	}
}
