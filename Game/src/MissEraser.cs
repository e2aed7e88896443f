/*
 * A spell target that can be placed in the editor. Each type carries an Appearing and a Removing
 * string.
 */
using System.ComponentModel;
using Microsoft.Xna.Framework;

namespace Game
{
    /// <summary>
    /// Placing one clears any MissEraser, Blocker, Coin, Empty, NoField or Matchable from that
    /// cell, including subclasses of these.
    /// </summary>
    [Placeable.ReplaceItems(new[] { typeof(MissEraser), typeof(Blocker), typeof(Coin), typeof(Empty), typeof(NoField), typeof(Matchable) })]
    public class MissEraser : SpellTarget
    {
        #region Types

        public new class TypeClass : SpellTarget.TypeClass
        {
            #region Spawn

            [EditorBrowsable(EditorBrowsableState.Never), Serialized]
            public string Appearing { get; set; }

            [EditorBrowsable(EditorBrowsableState.Never), Serialized]
            public string Removing { get; set; }

            #endregion Spawn
        }

        #endregion Types

        public new TypeClass Type { get { return base.Type as TypeClass; } }

        protected MissEraser(Vector2 currentPosition, string contentFolder)
            : base(currentPosition, contentFolder)
        { }
    }
}
