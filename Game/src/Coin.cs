/*
 * Declares Coin, a Dropable subclass whose nested TypeClass adds one serialized, editor-browsable
 * string, Appearing, and whose Type property returns those settings as the derived class.
 */
using System;
using System.Xml.Serialization;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Input;

namespace Game
{
    [Placeable.ReplaceItems(typeof(Coin), typeof(Blocker), typeof(Empty), typeof(Matchable), typeof(MissEraser), typeof(NoField))]
    public class Coin : Dropable
    {
        /// <summary>
        /// The as cast gives null rather than throwing when the base settings are of another class.
        /// </summary>
        public new TypeClass Type
        {
            get { return base.Type as TypeClass; }
        }

        protected Coin(Vector2 currentPosition, string contentFolder) : base(currentPosition, contentFolder) { }

        public class TypeClass : Dropable.TypeClass
        {
            [EditorBrowsable, Serialized]
            public String Appearing { get; set; }
        }
    }
}
