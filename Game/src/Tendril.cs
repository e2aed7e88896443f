/*
 * A concrete spell type that adds no settings: its TypeClass is an empty subclass of
 * Spell.TypeClass.
 */
namespace Game
{
    public class Tendril : Spell
    {
        #region Types

        public new class TypeClass : Spell.TypeClass
        { }

        #endregion Types

        public new TypeClass Type { get { return base.Type as TypeClass; } }

        protected Tendril(Microsoft.Xna.Framework.Vector2 currentPosition, string contentFolder)
            : base(currentPosition, contentFolder)
        { }
    }
}
