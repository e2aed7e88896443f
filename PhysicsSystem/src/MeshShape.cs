/*
 * Builds a physics collision shape from a mesh file, with scale, mesh type and convex-hull
 * decomposition limits as its settings. The settings setters refuse changes while the body is in
 * the world, then release the cached geometry and mark volume, mass and bounds stale, so the next
 * query rebuilds it. _GetMeshGeometry creates the geometry lazily through PhysicsWorld.Instance
 * and DestroyNewtonCollision hands it back, and the data, triangle, bounds, debug-render and
 * volume methods all read through that cache. Saving leaves out scale and type when they equal
 * their defaults, and loading also accepts "ConvexMesh" as a type name.
 */
#region Using Directives

using System;
using System.ComponentModel;
using System.Drawing.Design;
using Engine.MathEx;
using Engine.FileSystem;
using Engine.Utils;

#endregion

namespace Engine.PhysicsSystem
{
	/// <summary>
	/// Represents a shape that is defined by a mesh.
	/// </summary>
	public sealed class MeshShape : Shape
	{
		[Editor( typeof( EditorMeshUITypeEditor ), typeof( UITypeEditor ) )]
		[RefreshProperties( RefreshProperties.Repaint )]
		[LocalizedDisplayName( "MeshName", "PhysicsSystem" )]
		[LocalizedDescription( "Path to mesh file that will be used as collision mesh.", "PhysicsSystem" )]
		[LocalizedCategory( "Mesh", "PhysicsSystem" )]
		public string MeshName
		{
			get { return meshName; }
			set
			{
				// Settings may only change before the body is pushed to the world; the rest of
				// this setter releases the cached geometry and flags volume, mass and bounds for
				// recalculation, and MeshScale, MeshType and both decomposition limits repeat the
				// same sequence.
				if( Body.PushedToWorld )
					Log.Fatal( "MeshShape: Unable to change MeshShape.MeshName while body is created in the world." );

				// An unchanged value returns early, so the cached geometry is kept and no
				// recalculation is triggered.
				if( meshName == value )
					return;
				meshName = value;
				DestroyNewtonCollision();
				NeedUpdateCachedVolumeAndBodyMass();
				Body._NeedUpdateCachedBounds();
			}
		}

		[LocalizedDisplayName( "MeshScale", "PhysicsSystem" )]
		[DefaultValue( typeof( Vec3 ), "1 1 1" )]
		[RefreshProperties( RefreshProperties.Repaint )]
		[LocalizedDescription( "Scale of current mesh.", "PhysicsSystem" )]
		[LocalizedCategory( "Mesh", "PhysicsSystem" )]
		public Vec3 MeshScale
		{
			get { return meshScale; }
			set
			{
				if( Body.PushedToWorld )
					Log.Fatal( "MeshShape: Unable to change MeshShape.MeshScale while body is created in the world." );

				if( meshScale == value )
					return;
				meshScale = value;
				DestroyNewtonCollision();
				NeedUpdateCachedVolumeAndBodyMass();
				Body._NeedUpdateCachedBounds();
			}
		}

		/// <summary>
		/// Chooses how GetMeshGeometry builds the collision data and how OnCalculateVolume
		/// estimates volume: TriangleMesh from its bounding box, ConvexHull from the hull's
		/// triangles, ConvexHullDecomposition as a sum over its hulls.
		/// </summary>
		[TypeConverter( typeof( LocalizedEnumConverter ) )]
		public enum MeshTypes
		{
			[LocalizedDisplayName( "TriangleMesh", "PhysicsSystem" )]
			TriangleMesh,
			[LocalizedDisplayName( "ConvexHull", "PhysicsSystem" )]
			ConvexHull,
			[LocalizedDisplayName( "ConvexHullDecomposition", "PhysicsSystem" )]
			ConvexHullDecomposition,
		}

		[DefaultValue( MeshTypes.TriangleMesh )]
		[RefreshProperties( RefreshProperties.Repaint )]
		[LocalizedDescription( "Specifies the type of internal mesh shape. TriangleMesh type can be used only for static bodies. In case of dynamic bodies the physics engine can work only with convex-hull shapes. For dynamic bodies is possible to choose ConvexHull and ConvexHullDecomposition, the latter of which means that the body will automatically be divided into multiple convex-hulls.", "PhysicsSystem" )]
		[LocalizedCategory( "Mesh", "PhysicsSystem" )]
		[LocalizedDisplayName( "MeshType", "PhysicsSystem" )]
		public MeshTypes MeshType
		{
			get { return meshType; }
			set
			{
				if( Body.PushedToWorld )
					Log.Fatal( "MeshShape: Unable to change MeshShape.MeshType while body is created in the world." );

				if( meshType == value )
					return;
				meshType = value;
				DestroyNewtonCollision();
				NeedUpdateCachedVolumeAndBodyMass();
				Body._NeedUpdateCachedBounds();
			}
		}

		[DefaultValue( 200 )]
		[RefreshProperties( RefreshProperties.Repaint )]
		[LocalizedDescription( "Used for convex hull decomposition type only. Specifies the targeted number of triangles of the decimated mesh.", "PhysicsSystem" )]
		[LocalizedCategory( "ConvexHullDecomposition", "PhysicsSystem" )]
		[LocalizedDisplayName( "ConvexHullDecompositionMaxTriangles", "PhysicsSystem" )]
		public int ConvexHullDecompositionMaxTriangles
		{
			get { return convexHullDecompositionMaxTriangles; }
			set
			{
				if( Body.PushedToWorld )
					Log.Fatal( "MeshShape: Unable to change MeshShape.ConvexHullDecompositionMaxTriangles while body is created in the world." );

				// Values below 4 are raised to 4 before the comparison, so setting 2 stores 4, and
				// setting 2 when 4 is already stored changes nothing.
				if( value < 4 )
					value = 4;

				if( convexHullDecompositionMaxTriangles == value )
					return;
				convexHullDecompositionMaxTriangles = value;
				DestroyNewtonCollision();
				NeedUpdateCachedVolumeAndBodyMass();
				Body._NeedUpdateCachedBounds();
			}
		}

		[LocalizedDisplayName( "ConvexHullDecompositionMaxVerticesPerConvexHull", "PhysicsSystem" )]
		[LocalizedCategory( "ConvexHullDecomposition", "PhysicsSystem" )]
		[LocalizedDescription( "Used for convex hull decomposition type only. Specifies the maximum number of vertices for each generated convex-hull.", "PhysicsSystem" )]
		[DefaultValue( 100 )]
		[RefreshProperties( RefreshProperties.Repaint )]
		public int ConvexHullDecompositionMaxVerticesPerConvexHull
		{
			get { return convexHullDecompositionMaxVerticesPerConvexHull; }
			set
			{
				if( Body.PushedToWorld )
					Log.Fatal( "MeshShape: Unable to change MeshShape.ConvexHullDecompositionMaxVerticesPerConvexHull while body is created in the world." );

				// The same lower limit of 4 as the triangle target, applied before the comparison
				// for the same reason.
				if( value < 4 )
					value = 4;

				if( convexHullDecompositionMaxVerticesPerConvexHull == value )
					return;
				convexHullDecompositionMaxVerticesPerConvexHull = value;
				DestroyNewtonCollision();
				NeedUpdateCachedVolumeAndBodyMass();
				Body._NeedUpdateCachedBounds();
			}
		}

		/// <summary>
		/// Defines per triangle material.
		/// </summary>
		public class PerTriangleMaterial
		{
			/// <summary>
			/// Friction and restitution start at 0.5 and the name at "Default"; the parameterless
			/// constructor keeps these values and does no material lookup.
			/// </summary>
			bool vehicleDrivableSurface;

			float staticFriction = .5f;
			float dynamicFriction = .5f;
			float restitution = .5f;
			string materialName = "Default";

			public PerTriangleMaterial()
			{
			}

			/// <summary>
			/// Assigns the fields directly, so the values are neither clamped to 0..1 nor replaced
			/// by the named material's defaults.
			/// </summary>
			public PerTriangleMaterial( float staticFriction, float dynamicFriction, float restitution, string materialName, bool vehicleDrivableSurface )
			{
				this.staticFriction = staticFriction;
				this.dynamicFriction = dynamicFriction;
				this.restitution = restitution;
				this.materialName = materialName;
				this.vehicleDrivableSurface = vehicleDrivableSurface;
			}

			/// <summary>
			/// Goes through MaterialName, so when a physics world exists and knows the name,
			/// friction and restitution come from that material's defaults; otherwise the 0.5 field
			/// values remain.
			/// </summary>
			public PerTriangleMaterial( string materialName, bool vehicleDrivableSurface )
			{
				MaterialName = materialName;
				this.vehicleDrivableSurface = vehicleDrivableSurface;
			}

			public override string ToString()
			{
				return string.Format( "Static friction: {0}; Dynamic friction: {1}; Restitution: {2}; Material name: {3}", staticFriction, dynamicFriction, restitution, materialName );
			}

			public string MaterialName
			{
				get { return materialName; }
				set
				{
					// Setting the name overwrites any custom friction and restitution with the
					// material's defaults whenever the lookup succeeds; with no world instance or
					// an unknown name only the name changes.
					materialName = value;
					if( PhysicsWorld.Instance != null )
					{
						var data = PhysicsWorld.Instance.GetMaterialDataByName( materialName );
						if( data != null )
						{
							StaticFriction = data.DefaultStaticFriction;
							DynamicFriction = data.DefaultDynamicFriction;
							Restitution = data.DefaultRestitution;
						}
					}
				}
			}

			public float StaticFriction
			{
				get { return staticFriction; }
				set
				{
					// All three coefficients are clamped into 0..1 before storing, so 1.5 is
					// stored as 1 and -0.2 as 0.
					MathFunctions.Clamp( ref value, 0, 1 );

					if( staticFriction == value )
						return;
					staticFriction = value;
				}
			}

			public float DynamicFriction
			{
				get { return dynamicFriction; }
				set
				{
					MathFunctions.Clamp( ref value, 0, 1 );

					if( dynamicFriction == value )
						return;
					dynamicFriction = value;
				}
			}

			public float Restitution
			{
				get { return restitution; }
				set
				{
					MathFunctions.Clamp( ref value, 0, 1 );

					if( restitution == value )
						return;
					restitution = value;
				}
			}

			public bool VehicleDrivableSurface
			{
				get { return vehicleDrivableSurface; }
				set { vehicleDrivableSurface = value; }
			}
		}

		[Browsable( false )]
		public PerTriangleMaterial[] PerTriangleMaterials
		{
			get { return perTriangleMaterials; }
			set
			{
				// Only the cached geometry is released here; the next _GetMeshGeometry call
				// rebuilds it.
				perTriangleMaterials = value;
				DestroyNewtonCollision();
			}
		}

		[Browsable( false )]
		public short[] PerTriangleMaterialIndices
		{
			get { return perTriangleMaterialIndices; }
			set
			{
				// These indices are passed to GetMeshGeometry when geometry is next built, which
				// is why replacing them drops the current geometry.
				perTriangleMaterialIndices = value;
				DestroyNewtonCollision();
			}
		}

		public override string ToString()
		{
			var text = ToolsLocalization.Translate( "PhysicsSystem", "Mesh shape" );

			if( !string.IsNullOrEmpty( Name ) )
				text += ": " + Name;

			return text;
		}

		/// <summary>
		/// Field defaults match the DefaultValue attributes on the properties above.
		/// </summary>
		MeshTypes meshType = MeshTypes.TriangleMesh;
		PerTriangleMaterial[] perTriangleMaterials;
		short[] perTriangleMaterialIndices;
		string meshName = "";
		Vec3 meshScale = new Vec3( 1, 1, 1 );

		int convexHullDecompositionMaxTriangles = 200;
		int convexHullDecompositionMaxVerticesPerConvexHull = 100;

		/// <summary>
		/// Geometry obtained from PhysicsWorld; it stays null until first requested and becomes
		/// null again after DestroyNewtonCollision hands it back.
		/// </summary>
		PhysicsWorld._MeshGeometry geometry;

		internal MeshShape()
			: base( Type.Mesh )
		{
		}

		internal override void DestroyInternal()
		{
			// Returns the cached geometry to the world before the base destruction runs.
			DestroyNewtonCollision();
			base.DestroyInternal();
		}

		/// <summary>
		/// Gets the internal mesh geometry.
		/// </summary>
		[EditorBrowsable( EditorBrowsableState.Never )]
		public PhysicsWorld._MeshGeometry _GetMeshGeometry()
		{
			// Built lazily on first use from the current settings and per-triangle indices; a null
			// result leaves the field null, so a later call tries again.
			if( geometry == null )
				geometry = PhysicsWorld.Instance.GetMeshGeometry( MeshName, MeshScale, MeshType, ConvexHullDecompositionMaxTriangles, ConvexHullDecompositionMaxVerticesPerConvexHull, perTriangleMaterialIndices );

			return geometry;
		}

		void DestroyNewtonCollision()
		{
			// Each geometry obtained in _GetMeshGeometry is released here and the field cleared,
			// so a second call does nothing.
			if( geometry != null )
			{
				PhysicsWorld.Instance.ReleaseMeshGeometry( geometry );
				geometry = null;
			}
		}

		/// <summary>
		/// Gets data of mesh geometry.
		/// </summary>
		/// <param name="vertices">The vertices array.</param>
		/// <param name="indices">The indices array.</param>
		/// <returns>Returns <b>true</b> if data is present.</returns>
		public bool GetData( out Vec3[] vertices, out int[] indices )
		{
			// When no geometry can be built, both outputs are null and false is returned.
			PhysicsWorld._MeshGeometry geometry = _GetMeshGeometry();
			if( geometry != null )
			{
				vertices = geometry.Vertices;
				indices = geometry.Indices;
				return true;
			}
			else
			{
				vertices = null;
				indices = null;
				return false;
			}
		}

		/// <summary>
		/// Gets data of specified triangle.
		/// </summary>
		/// <param name="triangleID">ID of triangle.</param>
		/// <param name="applyWorldTransform">Whether to apply world transform.</param>
		/// <param name="vertex1">Vertex of triangle.</param>
		/// <param name="vertex2">Vertex of triangle.</param>
		/// <param name="vertex3">Vertex of triangle.</param>
		/// <returns><b>True</b> if method is successful.</returns>
		public bool GetTriangle( int triangleID, bool applyWorldTransform, out Vec3 vertex1, out Vec3 vertex2, out Vec3 vertex3 )
		{
			Vec3[] vertices;
			int[] indices;
			if( GetData( out vertices, out indices ) )
			{
				// Triangles are stored as consecutive index triples, so triangle 2 reads
				// indices[6], indices[7] and indices[8].
				int index = triangleID * 3;
				Vec3 v1 = vertices[ indices[ index ] ];
				Vec3 v2 = vertices[ indices[ index + 1 ] ];
				Vec3 v3 = vertices[ indices[ index + 2 ] ];

				if( applyWorldTransform )
				{
					Mat4 transform;
					// With a non-identity shape offset each vertex goes through the body matrix
					// multiplied by the shape's local matrix; otherwise the body matrix alone is
					// used.
					if( !IsIdentityTransform )
					{
						Mat4 bodyMat;
						Body.GetTransform( out bodyMat );
						Mat4 shapeMat;
						GetTransform( out shapeMat );
						Mat4.Multiply( ref bodyMat, ref shapeMat, out transform );
					}
					else
						Body.GetTransform( out transform );

					Mat4.Multiply( ref transform, ref v1, out vertex1 );
					Mat4.Multiply( ref transform, ref v2, out vertex2 );
					Mat4.Multiply( ref transform, ref v3, out vertex3 );
				}
				else
				{
					vertex1 = v1;
					vertex2 = v2;
					vertex3 = v3;
				}

				return true;
			}
			else
			{
				// On failure all three vertices are zero and false is returned.
				vertex1 = Vec3.Zero;
				vertex2 = Vec3.Zero;
				vertex3 = Vec3.Zero;
				return false;
			}
		}

		/// <summary>
		/// Gets data of convex-hull decomposition. Available only for <b>ConvexHullDecomposition</b> shape type.
		/// </summary>
		public PhysicsWorld.ConvexHullDecompositionDataItem[] GetConvexHullDecompositionData()
		{
			// Other mesh types return null without building any geometry.
			if( MeshType != MeshTypes.ConvexHullDecomposition )
				return null;

			var geometry = _GetMeshGeometry();
			if( geometry != null )
				return geometry.GetConvexHullDecompositionData();

			return null;
		}

		/// <summary>
		/// Gets mesh geometry bounds.
		/// </summary>
		/// <param name="bounds">The output bounds.</param>
		/// <returns><b>True</b> if method is successful.</returns>
		public bool GetDataBounds( out Bounds bounds )
		{
			var geometry = _GetMeshGeometry();
			if( geometry != null )
			{
				bounds = geometry.Bounds;
				return true;
			}
			else
			{
				// Without geometry the bounds are Bounds.Zero and false is returned, and
				// GetGlobalBounds then uses a small box instead.
				bounds = Bounds.Zero;
				return false;
			}
		}

		protected internal override void OnDebugRender( DebugGeometry debugGeometry, ref Mat4 bodyTransform, bool simpleGeometry )
		{
			// The body transform is combined with the shape's local transform only when that
			// transform is not identity.
			Mat4 mat = bodyTransform;
			if( !IsIdentityTransform )
				mat *= GetTransform();

			// Each decomposition hull is drawn separately; if no decomposition data is available,
			// control falls through and the full vertex and index buffers are drawn.
			if( MeshType == MeshTypes.ConvexHullDecomposition )
			{
				var data = GetConvexHullDecompositionData();
				if( data != null )
				{
					foreach( var item in data )
						debugGeometry.AddVertexIndexBuffer( item.Vertices, item.Indices, mat, true, false );
					return;
				}
			}

			Vec3[] vertices;
			int[] indices;
			if( GetData( out vertices, out indices ) )
				debugGeometry.AddVertexIndexBuffer( vertices, indices, mat, true, false );
		}

		/// <summary>
		/// Point containment is never reported for a mesh shape.
		/// </summary>
		protected internal override bool OnIsContainsPoint( ref Vec3 localPosition )
		{
			return false;
		}

		/// <summary>
		/// A fixed distance of 10000 is returned for every point.
		/// </summary>
		protected internal override float OnGetPointDistance( ref Vec3 localPosition )
		{
			return 10000;
		}

		public override void GetGlobalBounds( out Bounds bounds )
		{
			// Computes world-aligned bounds: the shape offset is rotated by the body rotation and
			// added to the body position, and the two rotations are combined.
			Vec3 localPosition = Body.Position;
			Quat localRotation = Body.Rotation;

			if( !IsIdentityTransform )
			{
				Vec3 positionOffset;
				Quat.Multiply( ref localRotation, ref shapePosition, out positionOffset );
				localPosition.X += positionOffset.X;
				localPosition.Y += positionOffset.Y;
				localPosition.Z += positionOffset.Z;

				Quat targetRotation2;
				Quat.Multiply( ref localRotation, ref shapeRotation, out targetRotation2 );
				localRotation = targetRotation2;
			}

			Mat3 mat3;
			localRotation.ToMat3( out mat3 );

			Bounds dataBounds;
			if( !GetDataBounds( out dataBounds ) )
				dataBounds = new Bounds( new Vec3( -.1f, -.1f, -.1f ), new Vec3( .1f, .1f, .1f ) );

			// The local bounds become an oriented box at the computed position and rotation, and
			// ToBounds returns the axis-aligned box that encloses it.
			Box box = new Box( ref dataBounds, ref localPosition, ref mat3 );
			bounds = box.ToBounds();
		}

		protected internal override void OnCopyDataFrom( Shape source )
		{
			base.OnCopyDataFrom( source );

			// The cast throws if the source is another shape type, so callers must pass a
			// MeshShape.
			MeshShape sourceConvert = (MeshShape)source;

			meshScale = sourceConvert.meshScale;
			meshType = sourceConvert.meshType;
			convexHullDecompositionMaxTriangles = sourceConvert.convexHullDecompositionMaxTriangles;
			convexHullDecompositionMaxVerticesPerConvexHull = sourceConvert.convexHullDecompositionMaxVerticesPerConvexHull;

			// The cached geometry is released and the caches are marked stale after the other
			// fields are copied; the name is then assigned through the property.
			DestroyNewtonCollision();
			NeedUpdateCachedVolumeAndBodyMass();
			Body._NeedUpdateCachedBounds();
			// Assigning through the property keeps the pushed-to-world check; because the geometry
			// was already released above, an equal name that skips the setter body still leaves
			// the geometry to be rebuilt on demand.
			MeshName = sourceConvert.meshName;
		}

		protected internal override bool OnLoad( TextBlock block, string modelFileName )
		{
			// Base data must load first; a failure there returns before any mesh attribute is
			// read.
			if( !base.OnLoad( block, modelFileName ) )
				return false;

			if( block.IsAttributeExist( "meshScale" ) )
				MeshScale = Vec3.Parse( block.GetAttribute( "meshScale" ) );

			if( block.IsAttributeExist( "meshType" ) )
			{
				string value = block.GetAttribute( "meshType" );
				// "ConvexMesh" is accepted as another name for ConvexHull; any other text goes to
				// Enum.Parse, which throws for names that are not in MeshTypes.
				if( value == "ConvexMesh" )
					MeshType = MeshTypes.ConvexHull;
				else
					MeshType = (MeshTypes)Enum.Parse( typeof( MeshTypes ), value );
			}

			MeshName = block.GetAttribute( "meshName" );

			// Parsed values pass through the setters, so numbers below 4 are raised to 4.
			if( block.IsAttributeExist( "convexHullDecompositionMaxTriangles" ) )
				ConvexHullDecompositionMaxTriangles = int.Parse( block.GetAttribute( "convexHullDecompositionMaxTriangles" ) );

			if( block.IsAttributeExist( "convexHullDecompositionMaxVerticesPerConvexHull" ) )
				ConvexHullDecompositionMaxVerticesPerConvexHull = int.Parse( block.GetAttribute( "convexHullDecompositionMaxVerticesPerConvexHull" ) );

			return true;
		}

		protected internal override void OnSave( TextBlock block )
		{
			base.OnSave( block );

			// The mesh name and both decomposition limits are always written; scale and type are
			// written only when they differ from 1 1 1 and TriangleMesh, the values OnLoad leaves
			// in place when those attributes are absent.
			block.SetAttribute( "meshName", MeshName.ToString() );

			if( MeshScale != new Vec3( 1, 1, 1 ) )
				block.SetAttribute( "meshScale", MeshScale.ToString() );

			if( meshType != MeshTypes.TriangleMesh )
				block.SetAttribute( "meshType", meshType.ToString() );

			block.SetAttribute( "convexHullDecompositionMaxTriangles", convexHullDecompositionMaxTriangles.ToString() );
			block.SetAttribute( "convexHullDecompositionMaxVerticesPerConvexHull", convexHullDecompositionMaxVerticesPerConvexHull.ToString() );
		}

		/// <summary>
		/// Estimates a closed mesh's volume as the sum of pyramids running from the vertex average
		/// to each triangle, each one area times plane distance over three; for a convex hull the
		/// average lies inside, so the pyramids fill the hull.
		/// </summary>
		float TetrahedronVolumeFromPoint( Vec3[] points, int[] indices )
		{
			// An empty vertex set gives zero volume and avoids dividing by zero when averaging.
			if( points.Length == 0 )
				return 0;

			//origin as average vertex
			Vec3 orign = Vec3.Zero;
			foreach( var p in points )
				orign += p;
			orign /= points.Length;

			float volume = 0;

			int count = indices.Length / 3;

			for( int n = 0; n < count; n++ )
			{
				int a = indices[ n * 3 ];
				int b = indices[ n * 3 + 1 ];
				int c = indices[ n * 3 + 2 ];

				Vec3 va = points[ a ];
				Vec3 vb = points[ b ];
				Vec3 vc = points[ c ];

				Plane plane = Plane.FromPoints( va, vb, vc );

				//calculate area of the triangle
				float eLen = ( vb - va ).Length();
				float fLen = ( vc - vb ).Length();
				float gLen = ( va - vc ).Length();
				// Heron's formula: a right triangle with legs 1 and 1 has edges 1, 1 and 1.414, so
				// p is 1.707 and p(p-1)(p-1)(p-1.414) is about 0.25, giving an area of 0.5.
				float p = ( eLen + fLen + gLen ) / 2;
				float area = p * ( p - eLen ) * ( p - fLen ) * ( p - gLen );
				// Rounding on near-degenerate triangles can make the product slightly negative, so
				// it is clamped before the square root.
				if( area < 0 )
					area = 0;
				area = MathFunctions.Sqrt( area );

				// The signed distance depends on triangle winding, so its absolute value is used
				// as the pyramid height.
				float distance = Math.Abs( plane.GetDistance( orign ) );

				float tetraVol = ( 1.0f / 3.0f ) * area * distance;
				volume += tetraVol;
			}

			return volume;
		}

		protected internal override float OnCalculateVolume()
		{
			// Decomposition volume is the sum of each hull's pyramid volume; missing data yields
			// 0.
			if( MeshType == MeshTypes.ConvexHullDecomposition )
			{
				var data = GetConvexHullDecompositionData();
				if( data == null )
					return 0;

				float sum = 0;
				foreach( var item in data )
					sum += TetrahedronVolumeFromPoint( item.Vertices, item.Indices );
				return sum;
			}

			//mesh
			Vec3[] vertices;
			int[] indices;
			// Hull volume uses the whole mesh's triangles, and 0 when no geometry exists.
			if( MeshType == MeshTypes.ConvexHull )
			{
				if( !GetData( out vertices, out indices ) )
					return 0;
				return TetrahedronVolumeFromPoint( vertices, indices );
			}

			//bounds
			Bounds bounds;
			// TriangleMesh volume is that of the bounding box, so a size of 2 by 3 by 4 gives 24.
			GetDataBounds( out bounds );
			Vec3 size = bounds.GetSize();
			return size.X * size.Y * size.Z;
		}
	}
}
