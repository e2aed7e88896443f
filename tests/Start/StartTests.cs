using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Engine;
using Game;
using Xunit;

namespace Tests.Start
{
	public class StartTests
	{
		static Form Window { get { return (Form)System.Windows.Forms.Control.FromHandle( EngineApp.Instance.WindowHandle ); } }

		/// <summary>Levels loaded since the game started.</summary>
		static int loads;

		/// <summary>Starts the game as Program.Main does; onFrame runs after each update until it returns true (or 600 frames).</summary>
		static GameApp Run( Func<GameApp, int, bool> onFrame )
		{
			var game = new GameApp( new string[ 0 ] );
			// Without profiles the first screen asks for one (the menu tests' job): not here.
			game.OnLevelLoaded += () => game.Settings.Assignments.Remove( "NewProfileDialog" );
			var frame = loads = 0;
			game.OnLevelLoaded += () => loads++;
			game.UpdateEnds += time => { if( onFrame( game, ++frame ) || frame > 600 ) EngineApp.Instance.SetNeedExit(); };
			game.Run();
			return game;
		}

		/// <summary>Runs test with the user's storage file of that name set aside, and puts it back after.</summary>
		static void WithStorageFile( string name, Action<string> test )
		{
			var file = Path.Combine( Environment.GetFolderPath( Environment.SpecialFolder.LocalApplicationData ), "Game", name );
			var saved = File.Exists( file ) ? File.ReadAllBytes( file ) : null;
			Directory.CreateDirectory( Path.GetDirectoryName( file ) );
			try { test( file ); }
			finally
			{
				if( saved != null ) File.WriteAllBytes( file, saved );
				else File.Delete( file );
			}
		}

		[Fact]
		public void StartShowsTheFirstLevelWithItsDecoration()
		{
			var game = Run( ( g, frame ) => loads > 0 );

			Assert.Equal( "0Menu", game.Level );
			var panel = DecorativeTile.DecorativeTiles.Single( tile => tile.Name == "Panel" );
			Assert.True( panel.Visible && panel.Width > 0 && panel.Height > 0 );
			Assert.Equal( 1, panel.Layer );
		}

		[Fact]
		public void SettingsIniGivesFullScreenAndWindowSizeAtTheStart()
		{
			var started = new object[ 8 ];
			WithStorageFile( "Settings.ini", file =>
			{
				File.WriteAllText( file, "[IsFullScreen]\nFalse\n\n[WindowedSize]\n300 200\n" );
				// The window's size is saved at exit, as it was started.
				Run( ( game, frame ) => { started[ 0 ] = EngineApp.Instance.FullScreen; started[ 1 ] = game.GraphicsDeviceManager.PreferredBackBufferWidth; started[ 2 ] = game.GraphicsDeviceManager.PreferredBackBufferHeight; started[ 6 ] = Window.ClientSize; game.Exit(); return true; } );
				started[ 7 ] = File.ReadAllText( file ).Contains( "[WindowedSize]\n300 200\n" );
				File.Delete( file );
				Run( ( game, frame ) => { started[ 3 ] = EngineApp.Instance.FullScreen; started[ 4 ] = EngineApp.Instance.VideoMode.X; started[ 5 ] = Screen.PrimaryScreen.Bounds.Width; return true; } );
			} );

			Assert.Equal( new object[] { false, 300, 200, true, started[ 5 ], started[ 5 ], new System.Drawing.Size( 300, 200 ), true }, started );
		}

		[Fact]
		public void CrashIsAppendedToCrashLog()
		{
			// A level that is no level, sorted first, makes the start throw.
			var broken = Path.Combine( AppDomain.CurrentDomain.BaseDirectory, "Content", "00Broken.lvl" );
			File.WriteAllBytes( broken, new byte[] { 1, 2, 3 } );
			try
			{
				WithStorageFile( "Crash.log", log =>
				{
					File.WriteAllText( log, "earlier crash\n" );
					try
					{
						typeof( GameApp ).Assembly.EntryPoint.Invoke( null, new object[] { new string[ 0 ] } );
					}
					catch( Exception )
					{
						// Main ends its thread once the crash is logged.
						Thread.ResetAbort();
					}
					var lines = File.ReadAllLines( log );
					Assert.Equal( "earlier crash", lines[ 0 ] );
					Assert.True( DateTime.Now - DateTime.Parse( lines[ 1 ] ) < TimeSpan.FromMinutes( 1 ) );
					Assert.Contains( "Exception", lines[ 3 ] );
				} );
			}
			finally
			{
				File.Delete( broken );
			}
		}

		[Fact]
		public void ChangeLevelLoadsTheNextLevelWithItsObjectsTilesAndSettings()
		{
			var game = Run( ( g, frame ) =>
			{
				if( loads == 1 && g.Level == "0Menu" )
					g.ChangeLevel( 1 );
				return loads == 2;
			} );

			Assert.Equal( "1Level", game.Level );
			Assert.Equal( new[] { new Microsoft.Xna.Framework.Vector2( 1, 1 ), new Microsoft.Xna.Framework.Vector2( 2, 1 ) }, GameObject.GameObjects.OfType<NoField>().Select( item => item.Position ) );
			Assert.Equal( new[] { "Block", "Block" }, DecorativeTile.DecorativeTiles.Select( tile => tile.Name ).Where( name => name == "Block" || name == "Panel" ) );
			Assert.Equal( new[] { "Level1" }, GameBase.LevelSettings.Rules );
		}

		[Fact]
		public void InactiveWindowIsMinimisedAndSoundsPause()
		{
			var state = FormWindowState.Normal;
			var paused = false;
			Run( ( game, frame ) =>
			{
				if( frame == 2 )
					typeof( Form ).GetMethod( "OnDeactivate", BindingFlags.Instance | BindingFlags.NonPublic ).Invoke( Window, new object[] { EventArgs.Empty } );
				// Read after the game's handlers of the frame: Xvfb has no window manager to
				// iconify the window, so Mono's form only holds the state asked for until it asks X.
				if( frame == 3 )
					game.UpdateEnds += time => state = state == FormWindowState.Minimized ? state : (FormWindowState)typeof( Form ).GetField( "window_state", BindingFlags.Instance | BindingFlags.NonPublic ).GetValue( Window );
				paused = AudibleSortedSpriteBatch.Sounds.Pause;
				return state == FormWindowState.Minimized;
			} );

			Assert.Equal( FormWindowState.Minimized, state );
			Assert.True( paused );
		}

		[Fact]
		public void MinimisedFullScreenWindowComesBackFullScreen()
		{
			// The window manager (Debian's openbox) minimises the window; it has started once its startup command ran.
			var ready = Path.GetTempFileName();
			File.Delete( ready );
			var manager = System.Diagnostics.Process.Start( new System.Diagnostics.ProcessStartInfo( "openbox", "--startup \"touch " + ready + "\"" ) { UseShellExecute = false, RedirectStandardError = true } );
			var other = new Form();
			var seen = new List<object>();
			try
			{
				for( var i = 0; i < 100 && !File.Exists( ready ); i++ )
					Thread.Sleep( 100 );
				WithStorageFile( "Settings.ini", file =>
				{
					// No settings: full screen.
					File.Delete( file );
					Run( ( game, frame ) =>
					{
						// Frames wait for the window manager a little.
						Thread.Sleep( 10 );
						if( frame == 2 )
						{
							other.Show();
							other.Activate();
						}
						else if( Window.WindowState == FormWindowState.Minimized )
						{
							// Until the window has the focus again the game minimises it again.
							if( seen.Count == 0 )
								seen.Add( Window.WindowState );
							Window.Activate();
						}
						else if( seen.Count == 1 && game.IsActive && Window.WindowState == FormWindowState.Normal && EngineApp.Instance.FullScreen )
							seen.AddRange( new object[] { Window.FormBorderStyle, Window.ClientSize } );
						return seen.Count == 3;
					} );
				} );
			}
			finally
			{
				other.Dispose();
				// Asked to exit, the window manager gives the input focus back to the window under the pointer.
				System.Diagnostics.Process.Start( "openbox", "--exit" ).WaitForExit();
				manager.WaitForExit();
				File.Delete( ready );
			}

			Assert.Equal( new object[] { FormWindowState.Minimized, FormBorderStyle.None, Screen.PrimaryScreen.Bounds.Size }, seen );
		}
	}
}
