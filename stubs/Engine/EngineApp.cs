// Stand-in for the engine's EngineApp (Engine): the engine is the host program and is not rebuilt.
namespace Engine
{
	public class EngineApp
	{
		public enum WindowStates
		{
			Normal,
			Minimized,
			Maximized,
		}

		static EngineApp instance;
		public static EngineApp Instance { get { return instance; } }

		protected EngineApp()
		{
			instance = this;
		}

		public virtual WindowStates WindowState { get; set; }
	}
}
