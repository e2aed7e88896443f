using Engine;

namespace Microsoft.Xna.Framework
{
	public class GraphicsDeviceManager
	{
		/// <summary>Game.Run turns the preferred size into the engine's video mode.</summary>
		public int PreferredBackBufferWidth { get; set; }
		public int PreferredBackBufferHeight { get; set; }

		public GraphicsDeviceManager( Game game )
		{
			PreferredBackBufferWidth = 800;
			PreferredBackBufferHeight = 480;
			game.GraphicsDeviceManager = this;
		}

		public bool IsFullScreen
		{
			get { return EngineApp.Instance.FullScreen; }
			set { EngineApp.Instance.FullScreen = value; }
		}

		/// <summary>The preferred size reaches the engine's window as Game.Run gives it at the start.</summary>
		public void ToggleFullScreen()
		{
			IsFullScreen = !IsFullScreen;
			EngineApp.Instance.VideoMode = new Engine.MathEx.Vec2I( PreferredBackBufferWidth, PreferredBackBufferHeight ) +
				( IsFullScreen ? Engine.MathEx.Vec2I.Zero : new Engine.MathEx.Vec2I( 8, 27 ) );
		}
	}
}
