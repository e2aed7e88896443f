/*
 * Adapts an XNA SpriteFont to the SpriteFontWrapper type, passing measuring, spacing and drawing
 * through to it.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Game
{
	public class SpriteFontWrapperXNA : SpriteFontWrapper
	{
		private readonly SpriteFont boxed;
		
		public SpriteFontWrapperXNA(SpriteFont spriteFont)
		{
			boxed = spriteFont;
		}
		
		public Vector2 MeasureString(string text)
		{
			return boxed.MeasureString(text);
		}
		
		public float Spacing { get { return boxed.Spacing; } set { boxed.Spacing = value; } }
		
		public void DrawString(SpriteBatch spriteBatch, string text, Vector2 position, Color color, float rotation, Vector2 origin, Vector2 scale, SpriteEffects effects, float layerDepth)
		{
			// A null batch makes the call do nothing instead of throwing.
			if (spriteBatch != null)
				spriteBatch.DrawString(boxed, text, position, color, rotation, origin, scale, effects, layerDepth);
		}
	}
}
