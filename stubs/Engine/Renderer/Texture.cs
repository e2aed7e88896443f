// Stand-in for the engine's Texture and TextureManager (Engine.Renderer): the engine is the host
// program and is not rebuilt. A texture is a System.Drawing bitmap read from the image file.
using System.Drawing;
using System.IO;
using Engine.FileSystem;
using Engine.MathEx;

namespace Engine.Renderer
{
	public class Texture
	{
		public enum Type
		{
			Type2D,
		}

		public Vec2I Size { get { return new Vec2I( Bitmap.Width, Bitmap.Height ); } }

		internal readonly Bitmap Bitmap;

		internal Texture( Bitmap bitmap )
		{
			Bitmap = bitmap;
		}
	}

	public class TextureManager
	{
		public static readonly TextureManager Instance = new TextureManager();

		/// <summary>Null when the file is missing or is no image.</summary>
		public Texture Load( string fileName, Texture.Type type )
		{
			string path = VirtualFileSystem.GetRealPathByVirtual( fileName );
			if( !File.Exists( path ) )
				return null;
			try
			{
				using( var image = new Bitmap( path ) )
					return new Texture( new Bitmap( image ) );
			}
			catch( System.ArgumentException )
			{
				return null;
			}
		}

		/// <summary>A transparent texture to render into.</summary>
		public Texture Create( Vec2I size )
		{
			return new Texture( new Bitmap( size.X, size.Y ) );
		}
	}
}
