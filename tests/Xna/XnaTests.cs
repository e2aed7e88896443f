using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Engine;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Xunit;
using Color = Microsoft.Xna.Framework.Color;
using Keys = Microsoft.Xna.Framework.Input.Keys;
using ButtonState = Microsoft.Xna.Framework.Input.ButtonState;
using Rectangle = Microsoft.Xna.Framework.Rectangle;

// The engine application is one per process.
[assembly: CollectionBehavior( DisableTestParallelization = true )]

namespace Tests.Xna
{
	public class XnaTests
	{
		/// <summary>
		/// Frame is counted before OnUpdate, so the first update sees 1 and each Draw sees the
		/// frame its update just ran.
		/// </summary>
		class TestGame : Microsoft.Xna.Framework.Game
		{
			public Action<int> OnUpdate = frame => { }, OnDraw = frame => { };
			public int Loads, Frame;
			protected override void LoadContent() { Loads++; }
			protected override void Update( GameTime gameTime ) { base.Update( gameTime ); OnUpdate( ++Frame ); }
			protected override void Draw( GameTime gameTime ) { base.Draw( gameTime ); OnDraw( Frame ); }
		}

		class Component : DrawableGameComponent
		{
			public readonly List<TimeSpan> Updates = new List<TimeSpan>();
			public int Draws;
			public Component( Microsoft.Xna.Framework.Game game ) : base( game ) { }
			public override void Update( GameTime gameTime ) { Updates.Add( gameTime.TotalGameTime ); }
			public override void Draw( GameTime gameTime ) { Draws++; }
		}

		static Form Window { get { return (Form)Control.FromHandle( EngineApp.Instance.WindowHandle ); } }

		/// <summary>Raises a window event as the window system would.</summary>
		static void Raise( string handler, EventArgs e )
		{
			// The handlers are protected, hence reflection; the event reaches the engine's window
			// without real input.
			typeof( Control ).GetMethod( handler, BindingFlags.Instance | BindingFlags.NonPublic ).Invoke( Window, new object[] { e } );
		}

		[Fact]
		public void FrameLoopLoadsOnceThenUpdatesAndDrawsEachFrame()
		{
			var game = new TestGame();
			var running = new Component( game );
			var cancelled = new Component( game );
			game.Components.Add( running );
			// Added and removed within one update, this component must never update or draw.
			game.OnUpdate = frame =>
			{
				if( frame == 1 )
				{
					game.Components.Add( cancelled );
					game.Components.Remove( cancelled );
				}
				// Exiting during frame 3's update still lets that frame draw: three updates, three
				// draws.
				if( frame == 3 )
					game.Exit();
			};
			game.Run();

			Assert.Equal( 1, game.Loads );
			Assert.Equal( 3, running.Updates.Count );
			Assert.Equal( 3, running.Draws );
			Assert.True( running.Updates[ 0 ] < running.Updates[ 1 ] && running.Updates[ 1 ] < running.Updates[ 2 ] );
			Assert.Empty( cancelled.Updates );
			Assert.Equal( 0, cancelled.Draws );
		}

		[Fact]
		public void SpriteLandsInPlaceTintedAndClipped()
		{
			string file = Path.Combine( Path.GetTempPath(), "xna-test-red.png" );
			using( var image = new Bitmap( 2, 2 ) )
			{
				using( var graphics = Graphics.FromImage( image ) )
					graphics.Clear( System.Drawing.Color.Red );
				image.Save( file, ImageFormat.Png );
			}
			var game = new TestGame();
			new GraphicsDeviceManager( game ) { PreferredBackBufferWidth = 200, PreferredBackBufferHeight = 100 };
			Bitmap shot = null;
			game.OnDraw = frame =>
			{
				var texture = Texture2D.FromStream( game.GraphicsDevice, File.OpenRead( file ) );
				var batch = new SpriteBatch( game.GraphicsDevice );
				var device = game.GraphicsDevice;
				// The first batch uses a rasterizer state without scissor testing, so this
				// rectangle clips only the second sprite.
				device.ScissorRectangle = new Rectangle( 60, 10, 10, 20 );
				device.RasterizerState = new RasterizerState();
				batch.Begin( SpriteSortMode.Deferred, null, null, null, device.RasterizerState, null, Matrix.Identity );
				// 2×2 texels scaled by 10 cover x 20–39, y 10–29, at half alpha.
				batch.Draw( texture, new Vector2( 20, 10 ), null, new Color( 255, 255, 255, 128 ), 0, Vector2.Zero, new Vector2( 10 ), SpriteEffects.None, 0 );
				batch.End();
				device.RasterizerState = new RasterizerState { ScissorTestEnable = true };
				batch.Begin( SpriteSortMode.Deferred, null, null, null, device.RasterizerState, null, Matrix.Identity );
				// Covers x 60–79, but the scissor keeps only x 60–69.
				batch.Draw( texture, new Vector2( 60, 10 ), null, Color.White, 0, Vector2.Zero, new Vector2( 10 ), SpriteEffects.None, 0 );
				batch.End();
				if( frame == 2 )
				{
					shot = new Bitmap( Window.ClientSize.Width, Window.ClientSize.Height );
					Window.DrawToBitmap( shot, new System.Drawing.Rectangle( Point.Empty, shot.Size ) );
					game.Exit();
				}
			};
			game.Run();

			Func<int, int, int[]> rgb = ( x, y ) => { var c = shot.GetPixel( x, y ); return new int[] { c.R, c.G, c.B }; };
			int[] background = { 0x44, 0x22, 0x88 };
			// Points just left of, right of and below the first sprite.
			Assert.Equal( background, rgb( 19, 20 ) );
			Assert.Equal( background, rgb( 41, 20 ) );
			Assert.Equal( background, rgb( 30, 31 ) );
			// Half red over the background: R ≈ (255 + 68) / 2 ≈ 161, G ≈ 34 / 2 = 17, B ≈ 136 / 2
			// = 68.
			int[] half = rgb( 30, 20 );
			Assert.InRange( half[ 0 ], 155, 165 );
			Assert.InRange( half[ 1 ], 13, 21 );
			Assert.InRange( half[ 2 ], 64, 72 );
			Assert.Equal( new[] { 255, 0, 0 }, rgb( 65, 20 ) );
			Assert.Equal( background, rgb( 75, 20 ) );
		}

		[Fact]
		public void KeyDownAndUpEventsReachKeyboardState()
		{
			var game = new TestGame();
			var down = new List<bool>();
			game.OnUpdate = frame =>
			{
				Raise( "OnKeyDown", new KeyEventArgs( System.Windows.Forms.Keys.A ) );
				down.Add( Keyboard.GetState().IsKeyDown( Keys.A ) );
				Raise( "OnKeyUp", new KeyEventArgs( System.Windows.Forms.Keys.A ) );
				down.Add( Keyboard.GetState().IsKeyDown( Keys.A ) );
				game.Exit();
			};
			game.Run();

			// Both reads happen inside one update: the state follows each event at once, with no
			// frame between.
			Assert.Equal( new[] { true, false }, down );
		}

		[Fact]
		public void MouseEventsGivePixelsButtonsAndWheelTotal()
		{
			var game = new TestGame();
			new GraphicsDeviceManager( game ) { PreferredBackBufferWidth = 192, PreferredBackBufferHeight = 101 };
			var states = new List<MouseState>();
			game.OnUpdate = frame =>
			{
				// Taken before any event, as the baseline for the wheel total.
				states.Add( Mouse.GetState() );
				Raise( "OnMouseMove", new MouseEventArgs( MouseButtons.None, 0, 50, 32, 0 ) );
				Raise( "OnMouseDown", new MouseEventArgs( MouseButtons.Left, 1, 50, 32, 0 ) );
				states.Add( Mouse.GetState() );
				// Release at a new point: the position moves and the button goes up in one event.
				Raise( "OnMouseUp", new MouseEventArgs( MouseButtons.Left, 1, 100, 64, 0 ) );
				Raise( "OnMouseWheel", new MouseEventArgs( MouseButtons.None, 0, 100, 64, 120 ) );
				Raise( "OnMouseWheel", new MouseEventArgs( MouseButtons.None, 0, 100, 64, -360 ) );
				states.Add( Mouse.GetState() );
				game.Exit();
			};
			game.Run();

			Assert.Equal( new[] { 50, 32 }, new[] { states[ 1 ].X, states[ 1 ].Y } );
			Assert.Equal( ButtonState.Pressed, states[ 1 ].LeftButton );
			Assert.Equal( new[] { 100, 64 }, new[] { states[ 2 ].X, states[ 2 ].Y } );
			Assert.Equal( ButtonState.Released, states[ 2 ].LeftButton );
			// The wheel value is a running total: +120 − 360 = −240.
			Assert.Equal( states[ 0 ].ScrollWheelValue - 240, states[ 2 ].ScrollWheelValue );
		}

		[Fact]
		public void SoundEffectInstanceReportsItsState()
		{
			// A WAV of 0.05 s: 8000 bytes a second, 400 bytes of data.
			string file = Path.Combine( Path.GetTempPath(), "xna-test.wav" );
			using( var writer = new BinaryWriter( File.Create( file ) ) )
			{
				// RIFF size 36 + 400: the WAVE tag, the 24-byte fmt chunk and the 8-byte data
				// header, then the samples.
				writer.Write( "RIFF".ToCharArray() ); writer.Write( 36 + 400 ); writer.Write( "WAVEfmt ".ToCharArray() );
				// Fields in order: PCM, one channel, 8000 Hz, byte rate, one-byte blocks, 8 bits.
				writer.Write( 16 ); writer.Write( (short)1 ); writer.Write( (short)1 ); writer.Write( 8000 ); writer.Write( 8000 );
				writer.Write( (short)1 ); writer.Write( (short)8 ); writer.Write( "data".ToCharArray() ); writer.Write( 400 );
				writer.Write( new byte[ 400 ] );
			}
			var effect = SoundEffect.FromStream( File.OpenRead( file ) );
			Assert.True( effect.Play( 0.5f, 0, 0 ) );
			var once = effect.CreateInstance();
			var looped = effect.CreateInstance();
			looped.IsLooped = true;
			Assert.Equal( SoundState.Stopped, once.State );
			once.Play();
			looped.Play();
			looped.Pause();
			Assert.Equal( SoundState.Playing, once.State );
			Assert.Equal( SoundState.Paused, looped.State );
			looped.Resume();
			// 100 ms is twice the clip length, so the unlooped instance has finished.
			Thread.Sleep( 100 );
			Assert.Equal( SoundState.Stopped, once.State );
			Assert.Equal( SoundState.Playing, looped.State );
			looped.Volume = 0;
			looped.Stop();
			Assert.Equal( SoundState.Stopped, looped.State );
		}

		[Fact]
		public void BackBufferAndFullScreenReachTheVideoMode()
		{
			var results = new List<object>();
			foreach( bool fullScreen in new[] { false, true } )
			{
				var game = new TestGame();
				var manager = new GraphicsDeviceManager( game ) { PreferredBackBufferWidth = 300, PreferredBackBufferHeight = 200 };
				if( fullScreen )
				{
					// Far wider than any display, to show the clamp to the display width.
					manager.PreferredBackBufferWidth = 100000;
					manager.ToggleFullScreen();
				}
				game.OnUpdate = frame => { results.Add( EngineApp.Instance.FullScreen ); results.Add( EngineApp.Instance.VideoMode.X ); results.Add( EngineApp.Instance.VideoMode.Y ); game.Exit(); };
				game.Run();
			}

			// Windowed, the frame is added around the size; full screen, the size is clamped to the display.
			Assert.Equal( new object[] { false, 300, 200, true, GraphicsAdapter.DefaultAdapter.CurrentDisplayMode.Width, 200 }, results );
		}
	}
}
