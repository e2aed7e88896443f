/*
 * Declares Empty, a Placeable subclass that adds no settings of its own: its TypeClass is empty,
 * and Type only narrows the base settings object.
 */
using System;
using System.Xml.Serialization;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Input;

namespace Game
{
    [Placeable.ReplaceItems(typeof(Empty), typeof(Blocker), typeof(Coin), typeof(Matchable), typeof(MissEraser), typeof(NoField))]
    public class Empty : Placeable
    {
        public new TypeClass Type
        {
            get { return base.Type as TypeClass; }
        }

        /// <summary>
        /// Protected, so only derived classes or reflection can construct it.
        /// </summary>
        protected Empty(Vector2 currentPosition, string contentFolder) : base(currentPosition, contentFolder) { }

        public class TypeClass : Placeable.TypeClass { }
    }
}
