/*
 * Contract for drawable components: draw order, visibility, their change events, the graphics
 * device and Draw.
 */
using System;
using Microsoft.Xna.Framework.Graphics;

namespace Microsoft.Xna.Framework
{
	public interface IDrawable
	{
		int DrawOrder { get; set; }
	    bool Visible { get; set; }

		GraphicsDevice GraphicsDevice { get; }

		event EventHandler<EventArgs> DrawOrderChanged;
		event EventHandler<EventArgs> VisibleChanged;

		void Draw(GameTime gameTime);
	}
}
