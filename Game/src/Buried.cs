/*
 * A placeable destructible whose type description adds one Removing string. The level fill in Item
 * ignores Buried items when deciding whether a cell is occupied.
 */
using System.ComponentModel;

namespace Game
{
    /// <summary>
    /// Placing one in the editor disposes any Buried, Blocker or NoField in that cell, including
    /// subclasses of these.
    /// </summary>
    [Placeable.ReplaceItems(new[] { typeof(Buried), typeof(Blocker), typeof(NoField) })]
    public class Buried : CustomizableDestructible
    {
        #region Types

        public new class TypeClass : CustomizableDestructible.TypeClass
        {
            #region Removing

            [EditorBrowsable(EditorBrowsableState.Never), Serialized]
            public string Removing { get; set; }

            #endregion Removing
        }

        #endregion Types

        public new TypeClass Type { get { return base.Type as TypeClass; } }

        protected Buried(Microsoft.Xna.Framework.Vector2 currentPosition, string contentFolder)
            : base(currentPosition, contentFolder)
        { }
    }
}
