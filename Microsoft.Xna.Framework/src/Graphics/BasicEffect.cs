namespace Microsoft.Xna.Framework.Graphics
{
    /// <summary>
    /// The properties only store what the game assigns, and the device argument is not kept, so
    /// this effect holds no device reference.
    /// </summary>
    public class BasicEffect : Effect
    {
        #region Public Properties
        
        public bool VertexColorEnabled { get; set; }

        /// <summary>
        /// Gets or sets the projection matrix for the effect.
        /// </summary>
        public Matrix Projection { get; set; }

        /// <summary>
        /// Gets or sets the view matrix for the effect.
        /// </summary>
        public Matrix View { get; set; }

        #endregion // Public Properties

        #region Constructors

        /// <summary>
        /// Creates a new BasicEffect.
        /// </summary>
        /// <param name="device">
        /// The <see cref="GraphicsDevice"/> to create this resource on.
        /// </param>
        public BasicEffect(GraphicsDevice device)
        {
        }        

        #endregion
    }
}
