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

		public void ToggleFullScreen()
		{
			IsFullScreen = !IsFullScreen;
		}
	}
}
