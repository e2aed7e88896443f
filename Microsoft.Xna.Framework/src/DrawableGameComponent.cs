using System;
using Microsoft.Xna.Framework.Graphics;

namespace Microsoft.Xna.Framework
{
	public class DrawableGameComponent : GameComponent, IDrawable
	{
		private int _drawOrder;

		/// <summary>
		/// Initializes a new instance of this class.
		/// </summary>
		/// <param name="game">XNA.Game you want this to be associated with.</param>
		public DrawableGameComponent( Game game )
			: base( game )
		{
		}

		public int DrawOrder
		{
			get
			{
				return _drawOrder;
			}
			set
			{
				// Assigning the same order again raises no event; the game loop draws in insertion
				// order and does not sort by this value.
				if( _drawOrder != value )
				{
					_drawOrder = value;
					OnDrawOrderChanged( this, null );
					if( DrawOrderChanged != null )
						DrawOrderChanged.Invoke( this, null );
				}
			}
		}

		public event EventHandler<EventArgs> DrawOrderChanged;

		/// <summary>
		/// Read on each access from the owning game, so a null game throws here.
		/// </summary>
		public GraphicsDevice GraphicsDevice
		{
			get
			{
				return Game.GraphicsDevice;
			}
		}

		private bool _visible = true;
		public bool Visible
		{
			get
			{
				return _visible;
			}
			set
			{
				if( _visible != value )
				{
					_visible = value;
					OnVisibleChanged( this, null );
					if( VisibleChanged != null )
						VisibleChanged.Invoke( this, null );
				}
			}
		}

		public event EventHandler<EventArgs> VisibleChanged;

		/// <summary>
		/// Allows the game component to draw itself.
		/// </summary>
		/// <param name="gameTime">Provides a snapshot of timing values.</param>
		public virtual void Draw( GameTime gameTime )
		{

		}

		protected virtual void OnDrawOrderChanged( object sender, EventArgs args )
		{

		}

		protected virtual void OnVisibleChanged( object sender, EventArgs args )
		{

		}
	}
}
