/*
 * Window settings backed by the engine app. Title and Handle read or write the engine window
 * directly, and IsBorderless switches a Forms window between no border and FixedSingle.
 */
using System;

namespace Microsoft.Xna.Framework
{
	public class GameWindow
	{
		public bool AllowUserResizing { get; set; }

		bool isBorderless;

		/// <summary>Applied to the engine's window when that is a Windows Forms window.</summary>
		public bool IsBorderless
		{
			get
			{
				return isBorderless;
			}
			set
			{
				isBorderless = value;
				// Control.FromHandle returns null when the handle isn't a Forms control; the value
				// is then only stored.
				var form = System.Windows.Forms.Control.FromHandle( Handle ) as System.Windows.Forms.Form;
				if( form != null )
					form.FormBorderStyle = value ? System.Windows.Forms.FormBorderStyle.None :
						System.Windows.Forms.FormBorderStyle.FixedSingle;
			}
		}

		internal GameWindow()
		{
		}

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
