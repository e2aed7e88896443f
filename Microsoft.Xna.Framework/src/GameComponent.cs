using System;

namespace Microsoft.Xna.Framework
{
	public class GameComponent : IGameComponent, IUpdateable, IDisposable
	{
		private readonly Game _game;
		private int _updateOrder;

		public event EventHandler<EventArgs> Disposed;

		private bool _enabled = true;
		public bool Enabled
		{
			get
			{
				return _enabled;
			}
			set
			{
				if( _enabled != value )
				{
					_enabled = value;
					// The virtual hook runs before subscribers are told, and neither runs when the
					// value is unchanged.
					OnEnabledChanged( this, null );
					if( EnabledChanged != null )
						EnabledChanged.Invoke( this, null );
				}
			}
		}

		public event EventHandler<EventArgs> EnabledChanged;

		public event EventHandler<EventArgs> UpdateOrderChanged;

		public Game Game
		{
			get
			{
				return _game;
			}
		}

		public int UpdateOrder
		{
			get
			{
				return _updateOrder;
			}
			set
			{
				if( _updateOrder != value )
				{
					_updateOrder = value;
					OnUpdateOrderChanged( this, null );
					if( UpdateOrderChanged != null )
						UpdateOrderChanged.Invoke( this, null );
				}
			}
		}

		/// <summary>
		/// Initializes a new instance of this class.
		/// </summary>
		/// <param name="game">XNA.Game you want this component to be associated with.</param>
		public GameComponent( Game game )
		{
			_game = game;
		}

		public void Dispose()
		{
			Dispose( true );
			if( Disposed != null )
				Disposed.Invoke( this, null );
		}

		/// <summary>
		/// Removing the component from the collection queues its removal from the game loop, which
		/// takes effect on the next frame.
		/// </summary>
		protected virtual void Dispose( bool disposing )
		{
			Game.Components.Remove( this );
		}

		/// <summary>
		/// Does nothing, and the game loop never calls it.
		/// </summary>
		public void Initialize()
		{

		}

		protected virtual void OnEnabledChanged( object sender, EventArgs args )
		{

		}

		protected virtual void OnUpdateOrderChanged( object sender, EventArgs args )
		{

		}

		/// <summary>
		/// Allows the game component to update itself.
		/// </summary>
		/// <param name="gameTime">Provides a snapshot of timing values.</param>
		public virtual void Update( GameTime gameTime )
		{

		}
	}
}
