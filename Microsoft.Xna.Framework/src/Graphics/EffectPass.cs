namespace Microsoft.Xna.Framework.Graphics
{
    #region Using Statements
    #endregion // Using Statements

    /// <summary>
    /// The private constructor is the only one, so code outside this class cannot create a pass.
    /// </summary>
    public sealed class EffectPass
    {
        #region Private Constructors
        
        /// <summary>
        /// Used internally in the logical construction of an <see cref="EffectPass"/>.
        /// </summary>
        private EffectPass()
        {
        }

        #endregion
        #region Public Methods
        
        public void Apply()
        {
        } 
        #endregion
    }
}
