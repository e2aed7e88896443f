using System;

namespace Microsoft.Xna.Framework
{
	public class GameWindow
	{
		public bool AllowUserResizing { get; set; }

		internal GameWindow()
		{
		}

		/// <summary>
		/// Reads the engine window each time, so it is valid only after the engine application
		/// exists.
		/// </summary>
		public IntPtr Handle
		{
			get
			{
				return Engine.EngineApp.Instance.WindowHandle;
			}
		}

		public string Title
		{
			get
			{
				return Engine.EngineApp.Instance.WindowTitle;
			}
			set
			{
				Engine.EngineApp.Instance.WindowTitle = value;
			}
		}
	}
}
