/*
 * Declares Blocker, a CustomizableDestructible subclass whose nested TypeClass adds one
 * serialized, editor-browsable string, Removing, and whose Type property returns that settings
 * object as the derived class.
 */
using System;
using System.Xml.Serialization;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Input;

namespace Game
{
    [Placeable.ReplaceItems(typeof(Blocker), typeof(Buried), typeof(Coin), typeof(Empty), typeof(Matchable), typeof(MissEraser), typeof(NoField))]
    public class Blocker : CustomizableDestructible
    {
        /// <summary>
        /// Hides the base Type; the as cast yields null if the base holds a settings object of
        /// another class.
        /// </summary>
        public new TypeClass Type
        {
            get { return base.Type as TypeClass; }
        }

        protected Blocker(Vector2 currentPosition, string contentFolder) : base(currentPosition, contentFolder) { }

        public class TypeClass : CustomizableDestructible.TypeClass
        {
            [EditorBrowsable, Serialized]
            public String Removing { get; set; }
        }
    }
}
