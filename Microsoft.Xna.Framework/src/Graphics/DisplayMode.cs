/*
 * Copies the engine's current video mode size into read-only fields each time an instance is
 * built.
 */
using Engine;

namespace Microsoft.Xna.Framework.Graphics
{
    /// <summary>
    /// Describes a display mode.
    /// </summary>
    public class DisplayMode
    {
        internal DisplayMode() { }
        /// <summary>
        /// The size is read once, when the object is constructed; later reads of Width and Height
        /// return that snapshot.
        /// </summary>
        public readonly int Width = EngineApp.Instance.VideoMode.X;
        public readonly int Height = EngineApp.Instance.VideoMode.Y;
    }
}
