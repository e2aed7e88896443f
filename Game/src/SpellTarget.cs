/*
 * The base for movable, placeable objects whose type description holds one Hit string for each of
 * four spell kinds: FireBall, Tendril, Flood and Lightning. CollidableRise and MissEraser derive
 * from it. Type returns the description cast to this level, or null when it is another kind.
 */
using System.ComponentModel;
using Microsoft.Xna.Framework;
using System;

namespace Game
{
    public abstract class SpellTarget : Movable
    {
        #region Types

        public new abstract class TypeClass : Movable.TypeClass
        {
            #region Hitting

            [EditorBrowsable(EditorBrowsableState.Never), Serialized]
            public string HitFireBall { get; set; }

            [EditorBrowsable(EditorBrowsableState.Never), Serialized]
            public string HitTendril { get; set; }

            [EditorBrowsable(EditorBrowsableState.Never), Serialized]
            public string HitFlood { get; set; }

            [EditorBrowsable(EditorBrowsableState.Never), Serialized]
            public string HitLightning { get; set; }

            #endregion Hitting
        }

        #endregion Types

        public new TypeClass Type { get { return base.Type as TypeClass; } }

        protected SpellTarget(Vector2 currentPosition, string contentFolder)
            : base(currentPosition, contentFolder)
        { }
    }
}
