namespace Microsoft.Xna.Framework.Graphics
{
    #region Using Statements
    #endregion // Using Statements

    public sealed class EffectTechnique
    {
        #region Public Properties

        /// <summary>
        /// Gets an <see cref="EffectPassCollection"/> object containing 
        /// a list of <see cref="EffectPass"/>. 
        /// </summary>
        public EffectPassCollection Passes
        {
            get { return _passes; }
        }

        /// <summary>
        /// The list is created with the technique and never replaced. EffectPass can only be
        /// constructed inside its own class, so outside code cannot add passes and the list starts
        /// empty.
        /// </summary>
        private readonly EffectPassCollection _passes = new EffectPassCollection();
        
        #endregion
        
        #region Constructors
        
        /// <summary>
        /// Used internally in the logical construction of a <see cref="EffectTechnique"/>.
        /// </summary>
        internal EffectTechnique()
        {
        }

        #endregion
    }
}
