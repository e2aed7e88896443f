namespace Microsoft.Xna.Framework.Graphics
{
    /// <summary>
    /// Defines a 2D render target.
    /// </summary>
    public class RenderTarget2D : Texture2D
    {
        #region Constructors

        /// <summary>
        /// Creates an instance of this object.
        /// </summary>
        /// <param name="graphicsDevice">
        /// A valid reference to a <see cref="GraphicsDevice"/> object.
        /// </param>
        /// <param name="width">
        /// The resource width.
        /// </param>
        /// <param name="height">
        /// The resource height.
        /// </param>
        public RenderTarget2D(GraphicsDevice graphicsDevice, int width, int height) 
            : base(width, height)
        {
        }

        #endregion
    }
}
