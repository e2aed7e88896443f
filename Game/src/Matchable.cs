/*
 * Declares Matchable, a CollidableRise subclass that carries a public generation counter and a
 * TypeClass with six serialized, editor-browsable string settings: Aiming, Appearing,
 * CollidingShoot, Matching, Preview and Shooting.
 */
using System;
using System.Xml.Serialization;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Input;

namespace Game
{
    [Placeable.ReplaceItems(typeof(Matchable), typeof(Blocker), typeof(Coin), typeof(Empty), typeof(MissEraser), typeof(NoField))]
    public class Matchable : CollidableRise
    {
        /// <summary>
        /// Plain public ulong field, zero until assigned; being unsigned, it cannot hold a negative
        /// count.
        /// </summary>
        public ulong CountGeneration;

        /// <summary>
        /// Hides the base Type; yields null if the base settings are not this TypeClass.
        /// </summary>
        public new TypeClass Type
        {
            get { return base.Type as TypeClass; }
        }

        protected Matchable(Vector2 currentPosition, string contentFolder) : base(currentPosition, contentFolder) { }

        public class TypeClass : CollidableRise.TypeClass
        {
            /// <summary>
            /// All six settings are strings, so an unset one stays null.
            /// </summary>
            [EditorBrowsable, Serialized]
            public String Aiming { get; set; }
            [EditorBrowsable, Serialized]
            public String Appearing { get; set; }
            [EditorBrowsable, Serialized]
            public String CollidingShoot { get; set; }
            [EditorBrowsable, Serialized]
            public String Matching { get; set; }
            [EditorBrowsable, Serialized]
            public String Preview { get; set; }
            [EditorBrowsable, Serialized]
            public String Shooting { get; set; }
        }
    }
}
