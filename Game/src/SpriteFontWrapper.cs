using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;


namespace Game
{
    /// <summary>
    /// Represents the sprite font wrapper.
    /// </summary>
    public interface SpriteFontWrapper
    {
        /// <summary>
        /// Parameters follow the XNA SpriteBatch.DrawString overload with a Vector2 scale, so
        /// implementations can pass them straight through.
        /// </summary>
        void DrawString(SpriteBatch spriteBatch, string text, Vector2 position, Color color,
            float rotation, Vector2 origin, Vector2 scale, SpriteEffects effects, float layerDepth);

        float Spacing { get; set; }
        Vector2 MeasureString(string text);
    }
}
