/*
 * Declares FireBall, a Spell whose settings add three serialized, editor-browsable values: an
 * effect (Destroy or Recolor), an unsigned radius and a shape (Circle or Line).
 */
using System;
using System.Xml.Serialization;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Input;

namespace Game
{
    public class FireBall : Spell
    {
        public new TypeClass Type
        {
            get { return base.Type as TypeClass; }
        }

        protected FireBall(Vector2 currentPosition, string contentFolder) : base(currentPosition, contentFolder) { }

        public class TypeClass : Spell.TypeClass
        {
            /// <summary>
            /// Destroy is the zero value, so a new settings object holds Destroy until Effect is
            /// set.
            /// </summary>
            public enum EffectValue
            {
                Destroy,
                Recolor
            }
            public enum ShapeValue
            {
                /// <summary>
                /// Circle is the zero value and is therefore the default Shape.
                /// </summary>
                Circle,
                Line
            }

            [EditorBrowsable, Serialized]
            public EffectValue Effect { get; set; }
            /// <summary>
            /// Unsigned, so a negative radius cannot be stored.
            /// </summary>
            [EditorBrowsable, Serialized]
            public uint Radius { get; set; }
            [EditorBrowsable, Serialized]
            public ShapeValue Shape { get; set; }
        }
    }
}
