/*
 * Draws text through SpriteBatch.DrawString, which calls DrawString only for a non-null font.
 */
using System.IO;
using Microsoft.Xna.Framework.Content;

namespace Microsoft.Xna.Framework.Graphics
{
    /// <summary>
	/// Represents a font.
	/// </summary>
	public sealed class SpriteFont 
	{
        /// <summary>
        /// Returns a zero size for any text, including null or empty.
        /// </summary>
        public Vector2 MeasureString(string text)
        {
            return Vector2.Zero;
        }

        public float Spacing { get; set; }

	    internal void DrawString(SpriteBatch spriteBatch, string text, Vector2 position,
	        Color color, float rotation, Vector2 origin, Vector2 scale, SpriteEffects effects, float layerDepth)
	    {
	    }

	    /// <summary>
	    /// Returns null, so a font loaded this way makes SpriteBatch.DrawString draw nothing.
	    /// </summary>
	    internal static SpriteFont FromStream(ContentManager content, Stream stream)
	    {
	        return null;
	    }
	}
}
