using System.IO;
using Engine.MathEx;
using Engine.Renderer;

namespace Microsoft.Xna.Framework.Graphics
{
    /// <summary>
    /// Defines a 2D texture.
    /// </summary>
    public class Texture2D : GraphicsResource
    {
        /// <summary>
        /// Gets the height of the texture.
        /// </summary>
        /// <remarks>
        /// Use this property to determine the height of the texture.
        /// </remarks>
        public int Height { get { return _height; } }
        private readonly int _height;

        /// <summary>
        /// Gets the width of the texture.
        /// </summary>
        /// <remarks>
        /// Use this property to determine the width of the texture.
        /// </remarks>
        public int Width { get { return _width; } }
        private readonly int _width;

        /// <summary>
        /// A blank texture to render into; RenderTarget2D builds through this constructor.
        /// </summary>
        internal Texture2D(int width, int height)
        {
            _width = width;
            _height = height;
            boxed = TextureManager.Instance.Create(new Vec2I(width, height));
        }

        internal readonly Texture boxed;

        /// <summary>
        /// Loads through the engine texture manager. A failed load leaves boxed null and both sizes
        /// zero.
        /// </summary>
        private Texture2D(string file)
        {
            boxed = TextureManager.Instance.Load(file, Texture.Type.Type2D);
            var texSize = boxed != null ? boxed.Size : Vec2I.Zero;
            _width = texSize.X;
            _height = texSize.Y;
        }

        /// <summary>
        /// Any stream that is neither a FileStream nor a VirtualFileStream yields null. A virtual
        /// stream loads the file named by TitleContainer.Name instead of reading the stream.
        /// </summary>
        public static Texture2D FromStream(GraphicsDevice graphicsDevice, Stream stream)
        {
            Texture2D texture = null;

            if (stream is FileStream)
            {
                FileStream fileStream = (FileStream)stream;
                string fileName = fileStream.Name;

                // The working-directory prefix is stripped so the name is relative to it, e.g.
                // working directory game plus file game/img/a.png gives img/a.png.
                if (fileName.StartsWith(Directory.GetCurrentDirectory() 
                    + Path.DirectorySeparatorChar ))
                {
                    fileName = fileName.Substring((Directory.GetCurrentDirectory() +
                        Path.DirectorySeparatorChar).Length);
                }

                // This closes the caller's stream, so the caller cannot use it afterwards.
                stream.Close();

                texture = new Texture2D(fileName);
            }
            if (stream is Engine.FileSystem.VirtualFileStream)
                texture = new Texture2D(TitleContainer.Name);

            return texture;
        }
    }
}
