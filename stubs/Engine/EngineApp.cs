// Stand-in for the engine's EngineApp, EMouseButtons, KeyEvent and LanguageManager (Engine): the engine
// is the host program and is not rebuilt.
// A Windows Forms window of VideoMode size; Run() pumps its messages and calls OnRenderFrame() once a
// frame until SetNeedExit() or the window closes; the window's mouse and keyboard events reach the
// On* handlers. The frame is painted by ScreenGuiRenderer into a bitmap shown on the window.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Engine.MathEx;
using Engine.Renderer;

namespace Engine
{
	public enum EMouseButtons
	{
		Left,
		Right,
		Middle,
		XButton1,
		XButton2,
	}

	public class KeyEvent
	{
		public readonly Keys Key;

		public KeyEvent( Keys key ) { Key = key; }
	}

	public static class LanguageManager
	{
		public static string LanguagesDirectory;
	}

	public class EngineApp
	{
		public enum WindowStates
		{
			Normal,
			Minimized,
			Maximized,
		}

		public enum ApplicationTypes
		{
			Normal,
		}

		static EngineApp instance;
		public static EngineApp Instance { get { return instance; } }

		public static bool AllowChangeVideoMode;

		Form form;
		bool needExit;
		bool active;
		string windowTitle = "";
		Icon icon;
		Vec2I videoMode = new Vec2I( Screen.PrimaryScreen.Bounds.Width, Screen.PrimaryScreen.Bounds.Height );
		/// <summary>The frame of a window that is not full screen: borders and title bar.</summary>
		static readonly Vec2I Frame = new Vec2I( 8, 27 );
		bool fullScreen;
		Vec2 mousePosition;
		readonly HashSet<EMouseButtons> pressedButtons = new HashSet<EMouseButtons>();

		protected EngineApp()
		{
			instance = this;
		}

		protected EngineApp( ApplicationTypes type )
			: this()
		{
		}

		public static void Init( EngineApp app )
		{
			instance = app;
		}

		public static void Shutdown()
		{
			if( instance != null && instance.form != null )
				instance.form.Dispose();
		}

		public virtual WindowStates WindowState { get; set; }

		public bool ShowSystemCursor { get; set; }
		public string SystemCursorFileName { get; set; }
		public bool SuspendWorkingWhenApplicationIsNotActive { get; set; }
		public GuiRenderer ScreenGuiRenderer { get; private set; }
		public Vec2 MousePosition { get { return mousePosition; } }
		public IntPtr WindowHandle { get { return form != null ? form.Handle : IntPtr.Zero; } }

		public string WindowTitle
		{
			get { return windowTitle; }
			set { windowTitle = value; ApplyWindow(); }
		}

		public Icon Icon
		{
			get { return icon; }
			set { icon = value; ApplyWindow(); }
		}

		/// <summary>
		/// Windowed, the video mode is the window's size with its frame, and the client area that the
		/// frame leaves (the size rendered) is read back; full screen, both are the video mode.
		/// </summary>
		public Vec2I VideoMode
		{
			get { return form == null || fullScreen ? videoMode : videoMode - Frame; }
			set { videoMode = value; ApplyWindow(); }
		}

		public bool FullScreen
		{
			get { return fullScreen; }
			set { fullScreen = value; ApplyWindow(); }
		}

		public bool IsWindowActive() { return active; }

		public bool IsMouseButtonPressed( EMouseButtons button ) { return pressedButtons.Contains( button ); }

		public void SetNeedExit() { needExit = true; }

		/// <summary>Creates and shows the window.</summary>
		public bool Create()
		{
			form = new Form { StartPosition = FormStartPosition.Manual, Location = new Point( 0, 0 ), KeyPreview = true };
			ApplyWindow();
			RendererWorld.Init();
			ScreenGuiRenderer = new GuiRenderer();
			form.Paint += ( s, e ) =>
			{
				if( ScreenGuiRenderer.Frame != null )
					e.Graphics.DrawImageUnscaled( ScreenGuiRenderer.Frame, 0, 0 );
			};
			form.Activated += ( s, e ) => active = true;
			form.Deactivate += ( s, e ) => active = false;
			// Minimised, the window leaves full screen (the display gets its own mode back).
			form.Resize += ( s, e ) => { if( form.WindowState == FormWindowState.Minimized ) fullScreen = false; };
			form.KeyDown += ( s, e ) => OnKeyDown( new KeyEvent( LeftKey( e.KeyCode ) ) );
			form.KeyUp += ( s, e ) => OnKeyUp( new KeyEvent( LeftKey( e.KeyCode ) ) );
			form.MouseMove += ( s, e ) => { SetMousePosition( e ); OnMouseMove( mousePosition ); };
			form.MouseWheel += ( s, e ) => { SetMousePosition( e ); OnMouseWheel( e.Delta ); };
			form.MouseDown += ( s, e ) =>
			{
				SetMousePosition( e );
				foreach( var button in Buttons( e.Button ) )
					if( pressedButtons.Add( button ) )
						OnMouseDown( button );
			};
			form.MouseUp += ( s, e ) =>
			{
				SetMousePosition( e );
				foreach( var button in Buttons( e.Button ) )
					if( pressedButtons.Remove( button ) )
						OnMouseUp( button );
			};
			form.Show();
			active = true;
			return true;
		}

		/// <summary>The frame loop: until SetNeedExit or the window closes.</summary>
		public void Run()
		{
			needExit = false;
			while( !needExit && !form.IsDisposed && form.Visible )
			{
				Application.DoEvents();
				if( needExit || form.IsDisposed || !form.Visible )
					break;
				ScreenGuiRenderer.BeginFrame( RendererWorld.Instance.DefaultViewport.BackgroundColor );
				OnRenderFrame();
				using( var graphics = form.CreateGraphics() )
					graphics.DrawImageUnscaled( ScreenGuiRenderer.Frame, 0, 0 );
			}
		}

		protected virtual void OnRenderFrame() { }
		protected virtual bool OnKeyDown( KeyEvent e ) { return false; }
		protected virtual bool OnKeyUp( KeyEvent e ) { return false; }
		protected virtual bool OnMouseDown( EMouseButtons button ) { return false; }
		protected virtual bool OnMouseUp( EMouseButtons button ) { return false; }
		protected virtual void OnMouseMove( Vec2 mouse ) { }
		protected virtual bool OnMouseWheel( int delta ) { return false; }

		void ApplyWindow()
		{
			if( form == null || form.IsDisposed )
				return;
			form.Text = windowTitle;
			if( icon != null )
				form.Icon = icon;
			// Mono keeps a fixed frame's size as the window's largest (a size hint) after the frame is gone:
			// the size is set before the frame changes, and the screen's size is set as the largest again.
			form.ClientSize = new Size( VideoMode.X, VideoMode.Y );
			form.FormBorderStyle = fullScreen ? FormBorderStyle.None : FormBorderStyle.FixedSingle;
			form.MaximumSize = Size.Empty;
			form.MaximumSize = Screen.PrimaryScreen.Bounds.Size;
			form.ClientSize = new Size( VideoMode.X, VideoMode.Y );
		}

		void SetMousePosition( MouseEventArgs e )
		{
			mousePosition = new Vec2( (float)e.X / Math.Max( 1, form.ClientSize.Width ),
				(float)e.Y / Math.Max( 1, form.ClientSize.Height ) );
		}

		/// <summary>The window reports Shift, Control and Alt without a side: they count as the left keys.</summary>
		static Keys LeftKey( Keys key )
		{
			return key == Keys.ShiftKey ? Keys.LShiftKey : key == Keys.ControlKey ? Keys.LControlKey :
				key == Keys.Menu ? Keys.LMenu : key;
		}

		static IEnumerable<EMouseButtons> Buttons( MouseButtons buttons )
		{
			if( ( buttons & MouseButtons.Left ) != 0 ) yield return EMouseButtons.Left;
			if( ( buttons & MouseButtons.Right ) != 0 ) yield return EMouseButtons.Right;
			if( ( buttons & MouseButtons.Middle ) != 0 ) yield return EMouseButtons.Middle;
			if( ( buttons & MouseButtons.XButton1 ) != 0 ) yield return EMouseButtons.XButton1;
			if( ( buttons & MouseButtons.XButton2 ) != 0 ) yield return EMouseButtons.XButton2;
		}
	}
}
