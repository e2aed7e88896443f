namespace Microsoft.Xna.Framework.Graphics
{
    /// <summary>
    /// The constructor is private, so only this class can create instances.
    /// </summary>
    public class DepthStencilState
    {
        #region Private Constructors
        
        /// <summary>
        /// Constructor to create a builtin DepthStencilState object.
        /// </summary>
        private DepthStencilState()
        {
        }
        
        #endregion
    }
}
