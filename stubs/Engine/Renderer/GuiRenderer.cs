// Stand-in for the engine's GuiRenderer (Engine.Renderer): the engine is the host program and is not
// rebuilt. It paints the textured triangles it is given (pairs forming quads, positions as fractions
// of the video mode) with System.Drawing onto the frame (or onto the render target texture), clipped
// to the pushed clip rectangles and tinted by the vertex colour's alpha; shader modes and special
// blending types are only kept on their stacks.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using Engine.MathEx;

namespace Engine.Renderer
{
	public class GuiRenderer
	{
		public struct TriangleVertex
		{
			public Vec2 Position;
			public ColorValue Color;
			public Vec2 TexCoord;
		}

		public enum BlendingTypes
		{
			Add2nd,
			Multiplicative,
		}

		public readonly Viewport ViewportForScreenGuiRenderer = new Viewport();

		readonly Stack<Rect> clipRectangles = new Stack<Rect>();
		readonly Stack<string> customShaderModes = new Stack<string>();
		readonly Stack<BlendingTypes> specialBlendingTypes = new Stack<BlendingTypes>();
		Texture renderTarget;
		Graphics graphics;

		internal Bitmap Frame { get; private set; }

		/// <summary>Null paints onto the frame shown in the window.</summary>
		public Texture RenderTarget
		{
			get { return renderTarget; }
			set { renderTarget = value; SetGraphics(); }
		}

		public void PushClipRectangle( Rect rectangle ) { clipRectangles.Push( rectangle ); }
		public void PopClipRectangle() { clipRectangles.Pop(); }
		public void PushCustomShaderMode( string fileName ) { customShaderModes.Push( fileName ); }
		public void PopCustomShaderMode() { customShaderModes.Pop(); }
		public void PushSpecialBlendingType( BlendingTypes type ) { specialBlendingTypes.Push( type ); }
		public void PopSpecialBlendingType() { specialBlendingTypes.Pop(); }

		/// <summary>A frame of the video mode's size, cleared to the background colour.</summary>
		internal void BeginFrame( ColorValue background )
		{
			Vec2I size = EngineApp.Instance.VideoMode;
			if( Frame == null || Frame.Width != size.X || Frame.Height != size.Y )
			{
				if( Frame != null )
					Frame.Dispose();
				Frame = new Bitmap( Math.Max( 1, size.X ), Math.Max( 1, size.Y ) );
				SetGraphics();
			}
			using( var g = Graphics.FromImage( Frame ) )
				g.Clear( ToColor( background ) );
		}

		/// <summary>
		/// Each group of six vertices (or three) is painted as the parallelogram that its first triangle
		/// spans over the texture coordinates of the group.
		/// </summary>
		public void AddTriangles( IList<TriangleVertex> vertices, Texture texture, bool clamp )
		{
			if( graphics == null )
				return;
			Vec2 size = EngineApp.Instance.VideoMode.ToVec2();
			RectangleF? clip = null;
			foreach( Rect r in clipRectangles )
			{
				var rectangle = RectangleF.FromLTRB( r.Left * size.X, r.Top * size.Y, r.Right * size.X, r.Bottom * size.Y );
				clip = clip.HasValue ? RectangleF.Intersect( clip.Value, rectangle ) : rectangle;
			}
			if( clip.HasValue )
				graphics.SetClip( clip.Value );
			else
				graphics.ResetClip();

			for( int i = 0; i + 2 < vertices.Count; i += 6 )
			{
				int end = Math.Min( i + 6, vertices.Count );
				if( texture == null )
				{
					for( int j = i; j + 2 < end; j += 3 )
						using( var brush = new SolidBrush( ToColor( vertices[ j ].Color ) ) )
							graphics.FillPolygon( brush, new[] { Pixel( vertices[ j ], size ), Pixel( vertices[ j + 1 ], size ),
								Pixel( vertices[ j + 2 ], size ) } );
					continue;
				}

				TriangleVertex a = vertices[ i ], b = vertices[ i + 1 ], c = vertices[ i + 2 ];
				Vec2 e1 = b.TexCoord - a.TexCoord, e2 = c.TexCoord - a.TexCoord;
				float det = e1.X * e2.Y - e1.Y * e2.X;
				if( det == 0 )
					continue;
				float u0 = float.MaxValue, v0 = float.MaxValue, u1 = float.MinValue, v1 = float.MinValue;
				for( int j = i; j < end; j++ )
				{
					u0 = Math.Min( u0, vertices[ j ].TexCoord.X ); u1 = Math.Max( u1, vertices[ j ].TexCoord.X );
					v0 = Math.Min( v0, vertices[ j ].TexCoord.Y ); v1 = Math.Max( v1, vertices[ j ].TexCoord.Y );
				}
				PointF pa = Pixel( a, size ), pb = Pixel( b, size ), pc = Pixel( c, size );
				// A quad of no area (a sprite scaled to nothing) paints nothing; GDI+ cannot map it.
				float area = ( pb.X - pa.X ) * ( pc.Y - pa.Y ) - ( pb.Y - pa.Y ) * ( pc.X - pa.X );
				if( area == 0 || float.IsNaN( area ) || float.IsInfinity( area ) )
					continue;
				Func<float, float, PointF> map = ( u, v ) =>
				{
					float du = u - a.TexCoord.X, dv = v - a.TexCoord.Y;
					float s = ( du * e2.Y - dv * e2.X ) / det, t = ( e1.X * dv - e1.Y * du ) / det;
					return new PointF( pa.X + s * ( pb.X - pa.X ) + t * ( pc.X - pa.X ), pa.Y + s * ( pb.Y - pa.Y ) + t * ( pc.Y - pa.Y ) );
				};
				Bitmap image = texture.Bitmap;
				using( var attributes = new ImageAttributes() )
				{
					attributes.SetWrapMode( WrapMode.TileFlipXY );
					if( a.Color.Alpha < 1 )
						attributes.SetColorMatrix( new ColorMatrix { Matrix33 = Math.Max( 0, a.Color.Alpha ) } );
					graphics.DrawImage( image, new[] { map( u0, v0 ), map( u1, v0 ), map( u0, v1 ) },
						new RectangleF( u0 * image.Width, v0 * image.Height, ( u1 - u0 ) * image.Width, ( v1 - v0 ) * image.Height ),
						GraphicsUnit.Pixel, attributes );
				}
			}
		}

		void SetGraphics()
		{
			if( graphics != null )
				graphics.Dispose();
			Bitmap target = renderTarget != null ? renderTarget.Bitmap : Frame;
			graphics = target != null ? Graphics.FromImage( target ) : null;
			if( graphics != null )
				graphics.PixelOffsetMode = PixelOffsetMode.Half;
		}

		static PointF Pixel( TriangleVertex vertex, Vec2 size )
		{
			return new PointF( vertex.Position.X * size.X, vertex.Position.Y * size.Y );
		}

		static Color ToColor( ColorValue c )
		{
			Func<float, int> b = v => (int)( MathFunctions.Saturate( v ) * 255 );
			return Color.FromArgb( b( c.Alpha ), b( c.Red ), b( c.Green ), b( c.Blue ) );
		}
	}
}
