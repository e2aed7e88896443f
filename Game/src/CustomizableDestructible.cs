/*
 * Adds per-type settings for how a destructible takes damage: one collateral-damage flag for each
 * side and a HitBottom mode. Concrete types such as Buried inherit these settings and read them
 * through the Type property.
 */
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework;
using System.ComponentModel;
using System;

namespace Game
{
    public abstract class CustomizableDestructible : CollidableRise
    {
        #region Types

        public new abstract class TypeClass : CollidableRise.TypeClass
        {
            /// <summary>
            /// HitBottom is None, the zero value, until the serialized data sets Direct or Any.
            /// </summary>
            public enum HitBottomValue
            {
                None,
                Direct,
                Any,
            }

            #region CollateralDamage

            /// <summary>
            /// All four side flags start false, so a type takes no collateral damage from any side
            /// unless its data enables it.
            /// </summary>
            [EditorBrowsable(EditorBrowsableState.Never), Serialized]
            public bool CollateralDamageBottom { get; set; }

            [EditorBrowsable(EditorBrowsableState.Never), Serialized]
            public bool CollateralDamageLeft { get; set; }

            [EditorBrowsable(EditorBrowsableState.Never), Serialized]
            public bool CollateralDamageRight { get; set; }

            [EditorBrowsable(EditorBrowsableState.Never), Serialized]
            public bool CollateralDamageTop { get; set; }

            #endregion CollateralDamage

            #region HittingBottom

            [EditorBrowsable(EditorBrowsableState.Never), Serialized]
            public HitBottomValue HitBottom { get; set; }

            #endregion HittingBottom
        }

        #endregion Types

        public new TypeClass Type { get { return base.Type as TypeClass; } }

        protected CustomizableDestructible(Microsoft.Xna.Framework.Vector2 currentPosition, string contentFolder)
            : base(currentPosition, contentFolder)
        { }
    }
}
