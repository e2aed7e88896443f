namespace Microsoft.Xna.Framework.Graphics
{
    /// <summary>
    /// Each effect owns exactly one technique, created in the constructor and never replaced, so
    /// CurrentTechnique is never null.
    /// </summary>
    public class Effect
    {
        #region Public Properties
        
        /// <summary>
        /// Gets an effect technique for rendering with this effect.
        /// </summary>
        public EffectTechnique CurrentTechnique
        {
            get { return _currentTechnique; }
        }
        
        private readonly EffectTechnique _currentTechnique;
        #endregion

        #region Constructors
       
        /// <summary>
        /// Used internally in the logical construction of an <see cref="Effect"/>.
        /// </summary>
        internal Effect()
        {
            _currentTechnique = new EffectTechnique();
        }
        #endregion
    }
}
