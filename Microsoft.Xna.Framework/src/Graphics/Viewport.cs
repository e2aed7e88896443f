using Engine;

namespace Microsoft.Xna.Framework.Graphics
{
    /// <summary>
    /// Defines the dimensions of the rendering viewport.
    /// </summary>
    /// <remarks>
    /// <para> The GraphicsDevice.Viewport object represents the dimensions
    /// of the rendering area. By default, the viewport is set on creation
    /// to the current size of the screen render window.</para>
    /// </remarks>
    public class Viewport
    {
        internal Viewport() { }
        /// <summary>
        /// Read from the engine video mode on every access, so it follows resolution changes,
        /// unlike DisplayMode.
        /// </summary>
        public int Height { get { return EngineApp.Instance.VideoMode.Y; } }
        public int Width { get { return EngineApp.Instance.VideoMode.X; } }
    }
}
