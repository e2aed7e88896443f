namespace Microsoft.Xna.Framework.Graphics
{
    /// <summary>
    /// The constructor is private, so only this class can create instances.
    /// </summary>
    public class SamplerState
    {
        #region Private Constructors
        
        /// <summary>
        /// Constructor to create a builtin SamplerState object.
        /// </summary>
        private SamplerState()
        {
        }
        
        #endregion
    }
}
