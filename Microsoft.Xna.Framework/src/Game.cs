/*
 * Hosts an XNA-style game on the engine's EngineApp. The constructor installs a nested EngineApp
 * subclass whose render callback drives each game frame and whose input overrides rebuild the
 * shared static KeyboardState and MouseState. Run sizes the window, creates and runs the engine,
 * then shuts it down. Each frame, the private Draw performs first-frame setup once, applies queued
 * component removals and insertions to the drawable and updateable lists, builds a capped
 * GameTime, calls Update then Draw, and may rewrite GUI material blend factors depending on the
 * static blend value.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Input.Touch;
using Engine;
using Engine.MathEx;
using Engine.Renderer;
using Engine.FileSystem;
using Engine.SoundSystem;

namespace Microsoft.Xna.Framework
{
	public class Game : IDisposable
	{
		private readonly GameComponentCollection _components = new GameComponentCollection();

		public event EventHandler<EventArgs> Activated;

		public GameComponentCollection Components
		{
			get
			{
				return _components;
			}
		}

		public ContentManager Content
		{
			get;
			set;
		}

		public GraphicsDevice GraphicsDevice
		{
			get
			{
				return _graphicsDevice;
			}
		}

		public bool IsActive
		{
			get
			{
				return EngineApp.Instance.IsWindowActive();
			}
		}

		public bool IsFixedTimeStep
		{
			get;
			set;
		}

		/// <summary>
		/// The setter also stores the value in mouseVisible, which the first frame reapplies to the
		/// engine cursor; the getter reads the engine directly.
		/// </summary>
		public bool IsMouseVisible
		{
			get
			{
				return EngineApp.Instance.ShowSystemCursor;
			}
			set
			{
				mouseVisible = value;
				EngineApp.Instance.ShowSystemCursor = value;
			}
		}

		private bool mouseVisible;

		public TimeSpan TargetElapsedTime
		{
			get;
			set;
		}

		public readonly GameWindow Window = new GameWindow();

		static Game()
		{
			// Half a second is 5,000,000 ticks; Draw uses it to cap elapsed time per frame.
			HalfSecondTicks = TimeSpan.FromSeconds( .5 ).Ticks;

			string name = Microsoft.Xna.Framework.TitleContainer.Name;
		}

		public Game()
		{
			Content = new ContentManager();
			IsFixedTimeStep = true;
			// TicksPerSecond / 60 is 166,666 ticks, about 16.67 ms per target frame.
			TargetElapsedTime = TimeSpan.FromTicks( TimeSpan.TicksPerSecond / 60 );
			// Collection changes are only queued here. The next frame applies them to drawables
			// and updateables, so adding or removing a component during Update or Draw never
			// alters the lists being iterated.
			Components.ItemInserted += component => shouldInsert.Add( component );
			Components.ItemRemoved += component => shouldRemove.Add( component );

			EngineApp.AllowChangeVideoMode = true;

			SoundWorld._SuspendWorkingWhenApplicationIsNotActive = false;

			// EngineApp.Init must come before the EngineApp.Instance settings below.
			EngineApp.Init( new GameEngineApp( this ) );
			EngineApp.Instance.WindowTitle = "";

			// Loading the icon can fail if the file is missing or unreadable; the error is
			// swallowed so construction continues.
			try
			{
				EngineApp.Instance.Icon = new System.Drawing.Icon( ".\\Game.ico" );
			}
			catch { }

			_graphicsDevice = new GraphicsDevice();
		}

		public void Dispose()
		{
		}

		/// <summary>
		/// Engine application that runs the game's frame after each engine render and turns engine
		/// key and mouse events into the game's static input snapshots.
		/// </summary>
		private sealed class GameEngineApp : EngineApp
		{
			Game Game;

			public GameEngineApp( Game game )
				: base( ApplicationTypes.Normal )
			{
				Game = game;
			}

			protected override void OnRenderFrame()
			{
				EngineApp.Instance.SystemCursorFileName = null;

				base.OnRenderFrame();

				if( Game != null )
					Game.Draw();
			}

			protected override bool OnKeyDown( KeyEvent e )
			{
				Keys key = (Keys)e.Key;

				// Skips key codes that match no named Keys member, since for an undefined enum
				// value ToString returns just the number.
				if( key.ToString() != ( (int)key ).ToString() )
				{
					// KeyboardState is replaced, not mutated: a new array holds the old keys plus
					// this one, sorted. A repeated KeyDown for a key already held changes nothing.
					if( !Game.KeyboardState.IsKeyDown( key ) )
					{
						Keys[] keys = new Keys[ Game.KeyboardState.GetPressedKeys().Length + 1 ];
						Array.Copy( Game.KeyboardState.GetPressedKeys(), keys, Game.KeyboardState.GetPressedKeys().Length );
						keys[ keys.Length - 1 ] = key;
						Array.Sort( keys );

						Game.KeyboardState = new KeyboardState( keys );
					}
				}

				return base.OnKeyDown( e );
			}

			protected override bool OnKeyUp( KeyEvent e )
			{
				// Removes the first matching entry; a key that was never recorded leaves the state
				// as it was.
				int index = Array.IndexOf( Game.KeyboardState.GetPressedKeys(), (Keys)e.Key );
				if( index != -1 )
				{
					var keys = new List<Keys>( Game.KeyboardState.GetPressedKeys() );
					keys.RemoveAt( index );
					Game.KeyboardState = new KeyboardState( keys.ToArray() );
				}

				return base.OnKeyUp( e );
			}

			/// <summary>
			/// Every mouse event rebuilds the whole MouseState from the engine's current position
			/// and buttons, keeping the accumulated wheel value.
			/// </summary>
			protected override bool OnMouseDown( Engine.EMouseButtons button )
			{
				MouseSetState( Game.MouseState.ScrollWheelValue );
				return base.OnMouseDown( button );
			}

			protected override void OnMouseMove( Engine.MathEx.Vec2 mouse )
			{
				MouseSetState( Game.MouseState.ScrollWheelValue );
				base.OnMouseMove( mouse );
			}

			protected override bool OnMouseUp( Engine.EMouseButtons button )
			{
				MouseSetState( Game.MouseState.ScrollWheelValue );
				return base.OnMouseUp( button );
			}

			protected override bool OnMouseWheel( int delta )
			{
				// Wheel deltas accumulate, e.g. a value of 120 plus a delta of 120 gives 240.
				MouseSetState( Game.MouseState.ScrollWheelValue + delta );
				return base.OnMouseWheel( delta );
			}

			void MouseSetState( int scrollWheelValue )
			{
				var pos = EngineApp.Instance.MousePosition;
				// The engine position is multiplied by the video mode size, so 0.5 across a
				// 1280-wide mode gives X = 640. Each button maps to 1 when pressed and 0
				// otherwise.
				Game.MouseState = new MouseState( (int)( pos.X * EngineApp.Instance.VideoMode.X ),
					(int)( EngineApp.Instance.MousePosition.Y * EngineApp.Instance.VideoMode.Y ), scrollWheelValue,
					(ButtonState)( EngineApp.Instance.IsMouseButtonPressed( EMouseButtons.Left ) ? 1 : 0 ),
					(ButtonState)( EngineApp.Instance.IsMouseButtonPressed( EMouseButtons.Middle ) ? 1 : 0 ),
					(ButtonState)( EngineApp.Instance.IsMouseButtonPressed( EMouseButtons.Right ) ? 1 : 0 ),
					(ButtonState)( EngineApp.Instance.IsMouseButtonPressed( EMouseButtons.XButton1 ) ? 1 : 0 ),
					(ButtonState)( EngineApp.Instance.IsMouseButtonPressed( EMouseButtons.XButton2 ) ? 1 : 0 ) );
			}
		}

		/// <summary>
		/// lastDraw is the previous frame's total time in ticks, measured from startTicks;
		/// startTicks stays -1 until the first frame sets it.
		/// </summary>
		private long lastDraw;
		private static readonly long HalfSecondTicks;
		private long startTicks = -1;

		private bool loadContent = true;

		public GraphicsDeviceManager GraphicsDeviceManager;

		readonly GraphicsDevice _graphicsDevice;

		/// <summary>
		/// notFrames counts down to 0 once per frame. When blend's magnitude exceeds 1, the GUI
		/// material blend pass runs in Draw; the frame then resets blend to 1 or -1 by its sign.
		/// </summary>
		internal static int notFrames = 5;
		internal static int blend = 1;

		/// <summary>
		/// Both lists keep insertion order; DrawOrder and UpdateOrder are not used to sort them
		/// here.
		/// </summary>
		private readonly LinkedList<IDrawable> drawables = new LinkedList<IDrawable>();
		private readonly LinkedList<IUpdateable> updateables = new LinkedList<IUpdateable>();
		private readonly List<IGameComponent> shouldInsert = new List<IGameComponent>();
		private readonly List<IGameComponent> shouldRemove = new List<IGameComponent>();

		/// <summary>
		/// Static, so every Game instance shares one input state, replaced wholesale by the engine
		/// callbacks.
		/// </summary>
		internal static KeyboardState KeyboardState { get; private set; }
		internal static MouseState MouseState { get; private set; }

		static readonly TouchCollection _touches = new TouchCollection();


		public void Run()
		{
			//text languages
			{
				string path = ".\\Base\\";
				LanguageManager.LanguagesDirectory = path;

				FontManager.FontsDirectory = path;
			}

			Vec2I videoMode = EngineApp.Instance.VideoMode;
			// Windowed mode adds 8 by 27 to the preferred back buffer, so 800x600 becomes 808x627;
			// fullscreen adds nothing.
			if( GraphicsDeviceManager != null )
			{
				videoMode = new Vec2I( GraphicsDeviceManager.PreferredBackBufferWidth,
					GraphicsDeviceManager.PreferredBackBufferHeight ) +
					( EngineApp.Instance.FullScreen ? Vec2I.Zero : new Vec2I( 8, 27 ) );
			}
			//additional clamping case : preferredbackbuffer value is much greater than the VideoMode on your display
			videoMode.Clamp( Vec2I.Zero, new Vec2I( GraphicsAdapter.DefaultAdapter.CurrentDisplayMode.Width,
				GraphicsAdapter.DefaultAdapter.CurrentDisplayMode.Height )
				- (EngineApp.Instance.FullScreen ? Vec2I.Zero : Vec2I.One ) );

			// The size was clamped to the display mode, minus one pixel each way when windowed, so
			// 2000x1200 on a 1920x1080 display becomes 1919x1079.
			EngineApp.Instance.VideoMode = videoMode;

			EngineApp.Instance.SuspendWorkingWhenApplicationIsNotActive = false;

			if( EngineApp.Instance.Create() )
			{
				EngineApp.Instance.ScreenGuiRenderer.ViewportForScreenGuiRenderer.ShadowsEnabled = false;

				// Blocks until the engine loop ends. Shutdown below runs whether or not Create
				// succeeded.
				EngineApp.Instance.Run();
			}

			EngineApp.Shutdown();
			VirtualFileSystem.Shutdown();

			try { File.Delete( Path.GetTempPath() + "\\Game.log" ); }
			catch { }
		}

		/// <summary>
		/// Per-frame driver called from OnRenderFrame. It runs first-frame setup, applies the
		/// removal queue then the insertion queue, computes time, calls Update and Draw, then
		/// adjusts blend factors.
		/// </summary>
		void Draw()
		{
			if( notFrames > 0 )
				notFrames--;

			if( loadContent )
			{
				EngineApp.Instance.ShowSystemCursor = mouseVisible;

				RendererWorld.Instance.DefaultViewport.BackgroundColor = new Engine.MathEx.ColorValue(
					0x44 / 255.0f, 0x22 / 255.0f, 0x88 / 255.0f );

				if( Activated != null )
					Activated( this, new EventArgs() );

				// The flag is cleared before LoadContent runs, so this block never repeats, even
				// if LoadContent throws.
				loadContent = false;
				LoadContent();
			}

			foreach( var component in shouldRemove )
			{
				// A component removed before its queued insertion was applied only cancels that
				// insertion; otherwise it is taken out of the live lists.
				if( !shouldInsert.Remove( component ) )
				{
					if( component is IDrawable )
						drawables.Remove( (IDrawable)component );

					if( component is IUpdateable )
						updateables.Remove( (IUpdateable)component );
				}
			}
			shouldRemove.Clear();

			foreach( var component in shouldInsert )
			{
				if( component is IDrawable )
					drawables.AddLast( (IDrawable)component );

				if( component is IUpdateable )
					updateables.AddLast( (IUpdateable)component );
			}
			shouldInsert.Clear();


			long ticks = DateTime.Now.Ticks;
			if( startTicks == -1 )
				startTicks = ticks;

			// Ticks are now relative to the first frame.
			ticks -= startTicks;

			long delta = ticks - lastDraw;

			// A gap longer than half a second is capped by moving startTicks forward by the
			// excess, so total time stalls instead of jumping. With lastDraw at 10,000,000 and
			// ticks at 25,000,000: num is 10,000,000, ticks becomes 15,000,000 and delta
			// 5,000,000.
			if( delta > HalfSecondTicks )
			{
				long num = ticks - ( lastDraw + HalfSecondTicks );

				startTicks += num;
				ticks -= num;

				delta = ticks - lastDraw;
			}
			// Total time always rises by at least one tick and elapsed time is at least one tick,
			// even if two frames share a clock reading.
			ticks = Math.Max( lastDraw + 1, ticks );
			delta = Math.Max( 1, delta );
			lastDraw = ticks;

			GameTime gameTime = new GameTime( TimeSpan.FromTicks( ticks ), TimeSpan.FromTicks( delta ) );

			Update( gameTime );
			Draw( gameTime );

			//fix sprite binded alphablend
			if( Math.Abs( blend ) > 1 )
			{
				// This pass runs only on frames where blend's magnitude is above 1, since every
				// frame resets it to ±1 at the end.
				foreach( var material in HighLevelMaterialManager.Instance.Materials )
				{
					if( material is _GuiRendererMaterial )
					{
						SceneBlendFactor[] blendFactors;
						// GUI materials from these two shader files get fixed factor pairs:
						// element 0 goes to DestBlendFactor and element 1 to SourceBlendFactor.
						if( ( (_GuiRendererMaterial)material ).SourceFileName ==
							"Base\\Shaders\\GuiRendering_SCZ.cg_hlsl" )
							blendFactors = new SceneBlendFactor[] { SceneBlendFactor.SourceColour, SceneBlendFactor.Zero };
						else if( ( (_GuiRendererMaterial)material ).SourceFileName ==
							"Base\\Shaders\\GuiRendering_DCSA.cg_hlsl" )
							blendFactors = new SceneBlendFactor[] { SceneBlendFactor.DestColour, SceneBlendFactor.SourceAlpha };
						else
							blendFactors = null;

						// Unmatched materials are handled only when blend's magnitude exceeds 2. A
						// match turns a positive blend negative, so the reset below yields -1.
						if( Math.Abs( blend ) > 2 || blendFactors != null )
						{
							if( blend > 0 && blendFactors != null )
								blend = -blend;

							foreach( var technique in material.BaseMaterial.Techniques )
							{
								foreach( var pass in technique.Passes )
								{
									SceneBlendFactor[] blendFactors2 = blendFactors;
									if( blendFactors2 == null )
									{
										// For unmatched materials, only passes with source One and
										// dest Zero change: dest becomes SourceColour and source
										// becomes Zero.
										if( pass.DestBlendFactor == SceneBlendFactor.Zero &&
											pass.SourceBlendFactor == SceneBlendFactor.One )
											blendFactors2 = new SceneBlendFactor[] { SceneBlendFactor.SourceColour,
												SceneBlendFactor.Zero };
									}

									if( blendFactors2 != null )
									{
										// A factor is assigned only when it differs from the
										// current value.
										if( pass.DestBlendFactor != blendFactors2[ 0 ] )
											pass.DestBlendFactor = blendFactors2[ 0 ];
										if( pass.SourceBlendFactor != blendFactors2[ 1 ] )
											pass.SourceBlendFactor = blendFactors2[ 1 ];
									}
								}
							}
						}
					}
				}
			}
			if( blend > 0 )
				blend = 1;
			else
				blend = -1;
		}

		/// <summary>
		/// Invisible drawables are skipped; order is insertion order.
		/// </summary>
		protected virtual void Draw( GameTime gameTime )
		{
			foreach( var drawable in drawables )
			{
				if( drawable.Visible )
					drawable.Draw( gameTime );
			}
		}

		/// <summary>
		/// Disabled updateables are skipped; order is insertion order.
		/// </summary>
		protected virtual void Update( GameTime gameTime )
		{
			foreach( var updateable in updateables )
			{
				if( updateable.Enabled )
					updateable.Update( gameTime );
			}
		}

		/// <summary>
		/// OnExiting runs first, then the engine is flagged to exit.
		/// </summary>
		public void Exit()
		{
			OnExiting( this, null );

			EngineApp.Instance.SetNeedExit();
		}

		protected virtual void LoadContent()
		{
		}

		protected virtual void OnExiting( object sender, EventArgs args )
		{

		}

		internal static TouchCollection Touches
		{
			get { return _touches; }
		}

		internal static bool Resigned { get; set; }
	}
}
