namespace Microsoft.Xna.Framework.Graphics
{
    /// <summary>
    /// Describes the capabilities of the display device adapter.
    /// </summary>
    public sealed class GraphicsAdapter
    {
        public static GraphicsAdapter DefaultAdapter { get { return _defaultAdapter; } }
        private static readonly GraphicsAdapter _defaultAdapter = new GraphicsAdapter();

        /// <summary>
        /// This returns the single DisplayMode shared through GraphicsDevice, not a value held per
        /// adapter.
        /// </summary>
        public DisplayMode CurrentDisplayMode { get { return GraphicsDevice.DisplayMode; } }

        private GraphicsAdapter() { }
    }
}
