/*
 * A spell type whose description adds DeleteCount, an unsigned count read from serialized data. It
 * inherits every other Spell setting, such as mana, latencies and deployment.
 */
using System;
using System.ComponentModel;

namespace Game
{
    public class Flood : Spell
    {
        #region Types

        public new class TypeClass : Spell.TypeClass
        {
            #region DeletePositions

            [EditorBrowsable(EditorBrowsableState.Never), Serialized]
            public uint DeleteCount { get; set; }

            #endregion DeletePositions
        }

        #endregion Types

        public new TypeClass Type { get { return base.Type as TypeClass; } }

        protected Flood(Microsoft.Xna.Framework.Vector2 currentPosition, string contentFolder)
            : base(currentPosition, contentFolder)
        { }
    }
}
