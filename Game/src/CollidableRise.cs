/*
 * An abstract layer between SpellTarget and the destructibles that gives each type description a
 * CollidingRise string. Type returns that description already cast to this layer's TypeClass.
 */
using Microsoft.Xna.Framework;
using System.Dynamic;
using System.ComponentModel;

namespace Game
{
    public abstract class CollidableRise : SpellTarget
    {
        #region Types

        public new abstract class TypeClass : SpellTarget.TypeClass
        {
            #region CollidingRise

            [EditorBrowsable(EditorBrowsableState.Never), Serialized]
            public string CollidingRise { get; set; }

            #endregion CollidingRise
        }

        #endregion Types

        /// <summary>
        /// This is null when the object's description is not a CollidableRise.TypeClass, because
        /// the cast uses as.
        /// </summary>
        public new TypeClass Type { get { return base.Type as TypeClass; } }

        protected CollidableRise(Microsoft.Xna.Framework.Vector2 currentPosition, string contentFolder)
            : base(currentPosition, contentFolder)
        { }
    }
}
