/*
 * A placeable cell marker with one per-type flag, NoDrop, which stays false unless the data sets
 * it.
 */
using System.ComponentModel;

namespace Game
{
    /// <summary>
    /// Placing one clears any NoField, Blocker, Buried, Coin, Empty, Matchable or MissEraser from
    /// its cell, including subclasses.
    /// </summary>
    [Placeable.ReplaceItems(new[] { typeof(NoField), typeof(Blocker), typeof(Buried), typeof(Coin), typeof(Empty), typeof(Matchable), typeof(MissEraser) })]
    public class NoField : Placeable
    {
        #region Types

        public new class TypeClass : Placeable.TypeClass
        {
            #region NoDrop

            [EditorBrowsable(EditorBrowsableState.Never), Serialized]
            public bool NoDrop { get; set; }

            #endregion NoDrop
        }

        #endregion Types

        public new TypeClass Type { get { return base.Type as TypeClass; } }

        protected NoField(Microsoft.Xna.Framework.Vector2 currentPosition, string contentFolder)
            : base(currentPosition, contentFolder)
        { }
    }
}
