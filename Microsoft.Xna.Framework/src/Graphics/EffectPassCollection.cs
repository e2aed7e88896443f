using System.Collections.Generic;

namespace Microsoft.Xna.Framework.Graphics
{
    /// <summary>
    /// Because this inherits List, callers may add, remove or clear passes freely.
    /// </summary>
    public sealed class EffectPassCollection : List<EffectPass>
    {
        #region Constructors
        
        /// <summary>
        /// Used internally in the logical construction of a <see cref="EffectPassCollection"/>.
        /// </summary>
        internal EffectPassCollection()
        {
        }

        #endregion
    }
}
