// Stand-in for the engine's DebugGeometry: the engine's renderer is not rebuilt. It keeps the
// coloured lines and spheres it is given, in world space, instead of drawing them.
using System.Collections.Generic;
using Engine.MathEx;

namespace Engine
{
	public class DebugGeometry
	{
		public ColorValue Color = new ColorValue( 1, 1, 1 );
		public readonly List<KeyValuePair<ColorValue, Line>> Lines = new List<KeyValuePair<ColorValue, Line>>();
		public readonly List<KeyValuePair<ColorValue, Sphere>> Spheres = new List<KeyValuePair<ColorValue, Sphere>>();

		public void AddLine( Vec3 start, Vec3 end )
		{
			Lines.Add( new KeyValuePair<ColorValue, Line>( Color, new Line( start, end ) ) );
		}

		public void AddSphere( Sphere sphere )
		{
			Spheres.Add( new KeyValuePair<ColorValue, Sphere>( Color, sphere ) );
		}

		/// <summary>Adds the edges of the indexed triangles, moved by the transform.</summary>
		public void AddVertexIndexBuffer( Vec3[] vertices, int[] indices, Mat4 transform, bool wireframe, bool depthTest )
		{
			for( int n = 0; n + 2 < indices.Length; n += 3 )
			{
				for( int k = 0; k < 3; k++ )
					AddLine( transform * vertices[ indices[ n + k ] ], transform * vertices[ indices[ n + ( k + 1 ) % 3 ] ] );
			}
		}
	}
}
