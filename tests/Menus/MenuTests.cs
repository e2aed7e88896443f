using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Engine;
using Game;
using Xunit;

namespace Tests.Menus
{
	/// <summary>
	/// Each test starts a real game window through Run. Tests that write settings wrap themselves
	/// in WithoutStorageFiles so the user's own files come back afterwards.
	/// </summary>
	public class MenuTests
	{
		static T Field<T>( GameBase game, string name )
		{
			// GetField gives null for a renamed or missing field, and GetValue then throws a null
			// reference.
			return (T)typeof( GameBase ).GetField( name, BindingFlags.Instance | BindingFlags.NonPublic ).GetValue( game );
		}

		static List<Sprite> Controls( GameBase game )
		{
			return Field<List<Sprite>>( game, "controls" );
		}

		static Button Button( GameBase game, string text )
		{
			// The key is translated first and its underscores are shown as spaces. First throws
			// when no button matches.
			return Controls( game ).OfType<Button>().First( button => button.Text == Localization.Translate( text ).Replace( '_', ' ' ) );
		}

		static Button Texture( GameBase game, string name )
		{
			// This is a prefix match, so "Speed2" also finds "Speed2_Active". The first matching
			// button wins.
			return Controls( game ).OfType<Button>().First( button => button.Texture != null && button.Texture.Name.StartsWith( "Menus\\" + name ) );
		}

		static object User( string name )
		{
			var settings = typeof( GameBase ).GetField( "UserSettings", BindingFlags.Static | BindingFlags.NonPublic ).GetValue( null );
			return settings.GetType().GetField( name ).GetValue( settings );
		}

		static string Storage( string name )
		{
			// Names use backslashes and are turned into the platform's separator here.
			return System.IO.Path.Combine( Environment.GetFolderPath( Environment.SpecialFolder.LocalApplicationData ), "Game", name.Replace( '\\', System.IO.Path.DirectorySeparatorChar ) );
		}

		/// <summary>Runs test without the user's storage files, and puts them back after.</summary>
		static void WithoutStorageFiles( Action test, params string[] names )
		{
			// Files are read before anything is deleted; null marks a file that was absent.
			var saved = names.Select( name => System.IO.File.Exists( Storage( name ) ) ? System.IO.File.ReadAllBytes( Storage( name ) ) : null ).ToList();
			try
			{
				foreach( var name in names )
					System.IO.File.Delete( Storage( name ) );
				test();
			}
			finally
			{
				for( var i = 0; i < names.Length; i++ )
				{
					// WriteAllBytes needs the folder to exist.
					System.IO.Directory.CreateDirectory( System.IO.Path.GetDirectoryName( Storage( names[ i ] ) ) );
					// A file that was absent before is removed, so files the test created do not
					// stay behind.
					if( saved[ i ] != null ) System.IO.File.WriteAllBytes( Storage( names[ i ] ), saved[ i ] );
					else System.IO.File.Delete( Storage( names[ i ] ) );
				}
			}
		}

		static void Escape( GameBase game )
		{
			// This calls the handler directly, with no button, as the escape key does.
			Field<Action<Button>>( game, "EscapePressed" )( null );
		}

		/// <summary>The next Run starts as a new user, whom a start without profiles asks for a name.</summary>
		static bool newUser;

		/// <summary>
		/// Starts the game as Program.Main does and runs the steps one after the other: a step
		/// runs once the game is idle on a screen (input enabled) and its screen is shown.
		/// </summary>
		static List<string> Run( params Action<GameApp>[] steps )
		{
			var game = new GameApp( new string[ 0 ] );
			// Without profiles the first screen asks for one (NewProfileDialog): only a new user's run keeps that.
			if( !newUser )
				game.OnLevelLoaded += () => game.Settings.Assignments.Remove( "NewProfileDialog" );
			// The flag covers one Run only.
			newUser = false;
			var shown = new List<string>();
			var step = 0;
			var frames = 0;
			var enabled = TimeSpan.Zero;
			game.UpdateEnds += time =>
			{
				// Only changes of level are recorded, so staying on a screen adds nothing.
				if( !string.IsNullOrEmpty( game.Level ) && shown.LastOrDefault() != game.Level )
					shown.Add( game.Level );
				// Input is off while a level fades in, and while a text is typed out: steps wait
				// for the fade to end.
				if( Input.Enabled )
					enabled = time.TotalGameTime;
				// Steps are tried every 10th frame. A step runs when input is on, or when input
				// has been off for over 2 seconds, so a text that keeps input off cannot stall the
				// test.
				if( ++frames % 10 == 0 && ( Input.Enabled || ( time.TotalGameTime - enabled ).TotalSeconds > 2 ) && step < steps.Length )
				{
					steps[ step++ ]( game );
					// A step that starts a fade waits for it, even after a long typed-out text.
					enabled = time.TotalGameTime;
				}
				// && binds before ||. The game exits 9 frames after the last step, or after 6000
				// frames in any case so that a stuck test still ends.
				if( step == steps.Length && frames % 10 == 9 || frames > 6000 )
					EngineApp.Instance.SetNeedExit();
			};
			// This blocks until SetNeedExit ends the game loop.
			game.Run();
			return shown;
		}

		[Fact]
		public void MainMenuButtonsChangeScreenAndEscapeGoesBack()
		{
			Assert.Equal( new[] { "0Menu", "Menus\\Levels", "0Menu" }, Run(
				game => Button( game, "Play" ).DoPush(),
				game => Escape( game ) ) );
		}

		[Fact]
		public void PauseMenuResumesAndExitsAfterConfirmation()
		{
			var paused = new List<bool>();
			Action<GameApp> pause = game => Button( game, "Menu" ).DoPush();
			Action<GameApp> check = game => paused.Add( Controls( game ).Exists( control => control.Text == Localization.Translate( "Resume" ) && control.Enabled ) && !game.Simulating );
			var shown = Run(
				game => Button( game, "Play" ).DoPush(),
				game => Button( game, "World_One" ).DoPush(),
				game => Button( game, "1" ).DoPush(),
				game => Texture( game, "Speed2" ).DoPush(),
				game => paused.Add( Texture( game, "Speed1" ).Texture.Name + Texture( game, "Speed2" ).Texture.Name == "Menus\\Speed1Menus\\Speed2_Active" && game.SimulationStepsPerSecond == 2 ),
				pause, check,
				game => Button( game, "Resume" ).DoPush(), check,
				Key( System.Windows.Forms.Keys.Escape, true ), Key( System.Windows.Forms.Keys.Escape, false ), check,
				Key( System.Windows.Forms.Keys.Escape, true ), Key( System.Windows.Forms.Keys.Escape, false ), check,
				pause, game => Button( game, "Exit" ).DoPush(),
				game => Button( game, "Yes" ).DoPush(),
				game => paused.Add( true ) );
			Assert.Equal( new[] { "0Menu", "Menus\\Levels", "Worlds\\One\\1" }, shown );
			// There are five entries, not six: after Yes the game exits, so the last step never
			// runs.
			Assert.Equal( new[] { true, true, false, true, false }, paused );
		}

		[Fact]
		public void FullScreenToggleChangesTheWindow()
		{
			var seen = new List<object>();
			Button toggle = null;
			Action<GameApp> window = game =>
			{
				var form = System.Windows.Forms.Control.FromHandle( EngineApp.Instance.WindowHandle );
				seen.Add( form.ClientSize + " " + ( (System.Windows.Forms.Form)form ).FormBorderStyle );
			};
			WithoutStorageFiles( () =>
			{
				// The window size is known because of this write. The first toggle goes full
				// screen with no border, and the second comes back to 300 × 200.
				global::Game.Game.WriteSettings( "Settings.ini", new GameBase.UserSettingsValue { IsFullScreen = false, WindowedSize = new Microsoft.Xna.Framework.Vector2( 300, 200 ) } );
				Run(
					game => Button( game, "Options" ).DoPush(),
					game => ( toggle = Toggles( game )[ 0 ] ).DoPush(), window,
					game => toggle.DoPush(), window );
			}, "Settings.ini" );
			Assert.Equal( new object[] { new System.Drawing.Size( System.Windows.Forms.Screen.PrimaryScreen.Bounds.Width, System.Windows.Forms.Screen.PrimaryScreen.Bounds.Height ) + " None", "{Width=300, Height=200} FixedSingle" }, seen );
		}

		[Fact]
		public void OptionsSetVolumesDifficultyTogglesAndLanguage()
		{
			var seen = new List<object>();
			string english = null;
			Func<GameApp, string> texts = game => string.Join( "|", Controls( game ).Select( control => control is GameBase.XControl ? ( (GameBase.XControl)control ).Host.Text : control.Text ) );
			WithoutStorageFiles( () =>
				Run(
					game =>
					{
						seen.Add( Controls( game ).Count );
						Button( game, "Options" ).DoPush();
					},
					game =>
					{
						english = texts( game );
						seen.Add( User( "IsFullScreen" ) );
						seen.Add( User( "UseCustomMouseCursor" ) );
						var sliders = Controls( game ).OfType<Slider>().ToList();
						// sliders[0] is expected to set MusicVolume to .25, and sliders[4] at .5
						// to give 5 simulation steps per second.
						sliders[ 0 ].Value = .25f;
						sliders[ 4 ].Value = .5f;
						Toggles( game ).ForEach( toggle => toggle.DoPush() );
						// ">" moves to the next language ("de"). The second ">" is expected to
						// come back to English.
						Button( game, ">" ).DoPush();
					},
					game =>
					{
						seen.Add( User( "IsFullScreen" ) );
						seen.Add( User( "UseCustomMouseCursor" ) );
						seen.AddRange( new object[] { User( "MusicVolume" ), game.SimulationStepsPerSecond, User( "Language" ), Controls( game ).OfType<GameBase.XControl>().ElementAt( 1 ).Host.Text } );
						Button( game, ">" ).DoPush();
					},
					// English again: every text as at the start, those that had letters outside ASCII in German too.
					game => seen.Add( texts( game ) == english ),
					game => Escape( game ),
					game => seen.Add( Controls( game ).Count ) ), "Settings.ini" );
			// seen[0] to seen[2] are the starting values. Both toggles are expected flipped, and
			// the control count is expected the same after Escape.
			Assert.Equal( new object[] { !(bool)seen[ 1 ], !(bool)seen[ 2 ], .25f, 5f, "de", "Optionen", true, seen[ 0 ] }, seen.Skip( 3 ) );
		}

		static List<Button> Toggles( GameBase game )
		{
			return Controls( game ).OfType<Button>().Where( button => button.Texture.Name.StartsWith( "Menus\\Toggle" ) ).ToList();
		}

		[Fact]
		public void OptionsShowTheSavedTogglesAndTheCustomCursorFollowsTheMouseOnEachScreen()
		{
			var seen = new List<object>();
			Action<GameApp> cursor = game =>
			{
				var mouse = Microsoft.Xna.Framework.Input.Mouse.GetState();
				var emitter = (Particle.Emitter)game.MouseCursor;
				// The cursor must be visible, registered, and under the mouse once the mouse is
				// mapped into the emitter's layer.
				seen.Add( emitter.Visible && Particle.Emitters.Contains( emitter ) && emitter.Contains( Microsoft.Xna.Framework.Vector2.Transform( new Microsoft.Xna.Framework.Vector2( mouse.X, mouse.Y ), Sprite.Layers[ emitter.Layer ].FromViewport ) ) );
			};
			WithoutStorageFiles( () =>
			{
				global::Game.Game.WriteSettings( "Settings.ini", new GameBase.UserSettingsValue { IsFullScreen = false, WindowedSize = new Microsoft.Xna.Framework.Vector2( 800, 600 ), UseCustomMouseCursor = true } );
				Run( cursor,
					game => Button( game, "Options" ).DoPush(), cursor,
					game => seen.Add( string.Join( " ", Toggles( game ).Select( toggle => toggle.Texture.Name ) ) ) );
			}, "Settings.ini" );
			// With full screen off and the custom cursor on, the toggles are expected Off then On.
			Assert.Equal( new object[] { true, true, "Menus\\Toggle_Off Menus\\Toggle_On" }, seen );
		}

		[Fact]
		public void LevelSelectShowsLockStatesFromProgressAndStepsSpots()
		{
			var states = new List<string>();
			Action<GameApp> read = game => states.Add( Texture( game, "LevelButton" ).Texture.Name + " " + Controls( game ).OfType<Button>().Last().Texture.Name );
			WithoutStorageFiles( () =>
			{
				// World One: level 1 won (3), level 2 unvisited (0), then the end mark (15).
				global::Game.Game.WriteSettings( "Slot0\\PlayerInfo.ini", new ProgressFile { Progress = { "Worlds\\One " + ( 3 + ( 15 << 8 ) ) } } );
				Run(
					game => Button( game, "Play" ).DoPush(),
					game => Button( game, "Next" ).DoPush(), read,
					game => Escape( game ),
					game => Button( game, "World_One" ).DoPush(), read );
			}, "Slot0\\PlayerInfo.ini" );
			Assert.Equal( new[] { "Menus\\LevelButton_Visited Menus\\LevelButton_Locked", "Menus\\LevelButton_Won Menus\\LevelButton_Visited" }, states );
		}

		[Fact]
		public void StoredCurrentProfileIsUsedFromTheMainMenuOn()
		{
			var seen = new List<string>();
			WithoutStorageFiles( () =>
			{
				global::Game.Game.WriteSettings( "Slot0\\PlayerInfo.ini", new ProgressFile { Name = "Ann", Progress = { "Worlds\\One " + ( 3 + ( 15 << 8 ) ) } } );
				global::Game.Game.WriteSettings( "Slot1\\PlayerInfo.ini", new ProgressFile { Name = "Ben" } );
				// Profile 1 is Ben, whose file has no progress, so level 1 is expected Visited
				// rather than Ann's Won.
				System.IO.File.WriteAllText( Storage( "Settings.ini" ), "[CurrentProfile]\n1\n" );
				Run(
					game => seen.AddRange( new[] { GameBase.Slot, Controls( game ).OfType<GameBase.XControl>().Select( control => control.Host.Text ).FirstOrDefault() } ),
					game => Button( game, "Play" ).DoPush(),
					game => Button( game, "World_One" ).DoPush(),
					game => seen.Add( Texture( game, "LevelButton" ).Texture.Name ) );
			}, "Settings.ini", "Slot0\\PlayerInfo.ini", "Slot1\\PlayerInfo.ini" );
			Assert.Equal( new[] { "Slot1\\", "Ben", "Menus\\LevelButton_Visited" }, seen );
		}

		class ProgressFile
		{
			public string Name;
			public readonly List<string> Progress = new List<string>();
		}
	
		static Action<GameApp> Key( System.Windows.Forms.Keys key, bool down )
		{
			// This invokes the form's protected handler, as a real key would reach it, without
			// going through the operating system.
			return game => typeof( System.Windows.Forms.Control ).GetMethod( down ? "OnKeyDown" : "OnKeyUp", BindingFlags.Instance | BindingFlags.NonPublic )
				.Invoke( System.Windows.Forms.Control.FromHandle( EngineApp.Instance.WindowHandle ), new object[] { new System.Windows.Forms.KeyEventArgs( key ) } );
		}

		/// <summary>A left click in the window's corner, where no control is.</summary>
		static Action<GameApp> Click( bool down )
		{
			// The arguments are the left button, one click, at (1, 1), with no wheel delta.
			return game => typeof( System.Windows.Forms.Control ).GetMethod( down ? "OnMouseDown" : "OnMouseUp", BindingFlags.Instance | BindingFlags.NonPublic )
				.Invoke( System.Windows.Forms.Control.FromHandle( EngineApp.Instance.WindowHandle ), new object[] { new System.Windows.Forms.MouseEventArgs( System.Windows.Forms.MouseButtons.Left, 1, 1, 1, 0 ) } );
		}

		[Fact]
		public void StrayClickAndKeyStayOnTheLevelSelect()
		{
			Assert.Equal( new[] { "0Menu", "Menus\\Levels" }, Run(
				game => Button( game, "Play" ).DoPush(),
				Click( true ), Click( false ),
				Key( System.Windows.Forms.Keys.A, true ), Key( System.Windows.Forms.Keys.A, false ),
				game => { } ) );
		}

		[Fact]
		public void ProfilesAreCreatedSelectedDeletedAndGetAnIcon()
		{
			var seen = new List<object>();
			Action<GameApp> count = game => seen.Add( Field<System.Collections.IList>( game, "Profiles" ).Count );
			WithoutStorageFiles( () => Run(
				game => Button( game, "Profiles" ).DoPush(),
				game => Button( game, "Create" ).DoPush(), count,
				Key( System.Windows.Forms.Keys.A, true ), Key( System.Windows.Forms.Keys.A, false ),
				Key( System.Windows.Forms.Keys.Enter, true ), Key( System.Windows.Forms.Keys.Enter, false ), count,
				game => seen.Add( System.IO.File.ReadAllText( Storage( "Slot0\\PlayerInfo.ini" ) ).Contains( "[Name]\na\n" ) ),
				Key( System.Windows.Forms.Keys.B, true ), Key( System.Windows.Forms.Keys.B, false ),
				game => Button( game, "Create" ).DoPush(), count,
				game => Button( game, "a" ).DoPush(),
				game => Button( game, "Delete" ).DoPush(),
				game => Button( game, "Yes" ).DoPush(), count,
				game => seen.Add( Button( game, "ab" ).Enabled ),
				game => Button( game, "Icon" ).DoPush(),
				game => Button( game, "A" ).DoPush(),
				game => seen.Add( System.IO.File.ReadAllText( Storage( "Slot0\\Icon" ) ).Trim() + " " + game.Level ) ),
				"Settings.ini", "Slot0\\PlayerInfo.ini", "Slot1\\PlayerInfo.ini", "Slot0\\Icon" );
			// The name typed into the first profile is "a", and its file is expected to store it.
			// The icon choice is stored in Slot0\Icon and leads back to the level select.
			Assert.Equal( new object[] { 0, 1, true, 2, 1, false, "A Menus\\Levels" }, seen );
		}
	
		[Fact]
		public void WithoutProfilesTheFirstScreenAndProfilesAskForANameThatCreateStores()
		{
			var seen = new List<object>();
			Action<GameApp> level = game => seen.Add( Field<string>( game, "level" ) );
			// This is set before Run reads it; Run clears it again.
			newUser = true;
			WithoutStorageFiles( () => Run(
				level, game => Escape( game ),
				game => Button( game, "Profiles" ).DoPush(), level,
				Key( System.Windows.Forms.Keys.A, true ), Key( System.Windows.Forms.Keys.A, false ),
				Key( System.Windows.Forms.Keys.Enter, true ), Key( System.Windows.Forms.Keys.Enter, false ), level,
				game => seen.Add( System.IO.File.ReadAllText( Storage( "Slot0\\PlayerInfo.ini" ) ).Contains( "[Name]\na\n" ) ),
				game => Escape( game ),
				game => seen.Add( Controls( game ).OfType<GameBase.XControl>().Select( control => control.Host.Text ).FirstOrDefault() ) ),
				"Settings.ini", "Slot0\\PlayerInfo.ini" );
			// Without a profile, Profiles still leads to the name screen. Only after a name is
			// entered does the profiles screen open.
			Assert.Equal( new object[] { "Menus\\NewProfile.lvl", "Menus\\NewProfile.lvl", "Menus\\Profiles.lvl", true, "a" }, seen );
		}

		[Fact]
		public void HelpTabsAndScrollThenIdleTimeoutToTheTypedOutAttract()
		{
			var seen = new List<object>();
			Func<GameApp, string, GameBase.XControl> text = ( game, key ) => Controls( game ).OfType<GameBase.XControl>().First( control => control.Text == key );
			// A line counts as clipped when its Y is more than half the clip height away from the
			// clip rectangle's top.
			Func<GameApp, string, bool> clipped = ( game, key ) => Math.Abs( text( game, key ).Host.Position.Y - text( game, key ).Host.ClipRectangle.Y ) > text( game, key ).Host.ClipRectangle.Height / 2;
			var shown = Run(
				game => Button( game, "Help" ).DoPush(),
				game => seen.Add( text( game, "Help_controls" ).Visible && !text( game, "Help_line_0" ).Visible ),
				game => Button( game, "Lines" ).DoPush(),
				game =>
				{
					seen.Add( !text( game, "Help_controls" ).Visible && text( game, "Help_line_0" ).Visible );
					// This is seen[2]. The step after the slider moves to 1 expects the lines to
					// have moved up from it.
					seen.Add( text( game, "Help_line_0" ).Host.Position.Y );
					// The handle starts where the lines start, and the lines below the canvas are not drawn.
					seen.Add( Controls( game ).OfType<Slider>().First().Value == 0 && !clipped( game, "Help_line_0" ) && clipped( game, "Help_line_7" ) );
					Controls( game ).OfType<Slider>().First().Value = 1;
				},
				game => seen.Add( text( game, "Help_line_0" ).Host.Position.Y < (float)seen[ 2 ] ),
				game => Escape( game ),
				game => Button( game, "Play" ).DoPush(),
				game => typeof( GameBase ).GetField( "timeout", BindingFlags.Instance | BindingFlags.NonPublic ).SetValue( game, -.01 ),
				game =>
				{
					// Input is expected off while the story is typed out. The two Space presses
					// then end it and remove its tile.
					seen.Add( Input.Enabled );
					// The story's letters are drawn while its tile has a particle.
					seen.Add( DecorativeTile.DecorativeTiles.Single( tile => tile.Name == "Story" ).ParticlesCount );
				},
				Key( System.Windows.Forms.Keys.Space, true ), Key( System.Windows.Forms.Keys.Space, false ),
				Key( System.Windows.Forms.Keys.Space, true ), Key( System.Windows.Forms.Keys.Space, false ),
				game => seen.Add( Input.Enabled && !DecorativeTile.DecorativeTiles.Any( tile => tile.Name == "Story" ) ) );
			// Only the bools are compared here. The float at seen[2] and the particle count are
			// left out.
			Assert.Equal( new object[] { true, true, true, true, false, true }, seen.Where( item => item is bool ) );
			Assert.Equal( 1, seen.OfType<int>().Single() );
			Assert.Equal( new[] { "0Menu", "Menus\\Levels", "Menus\\LevelsAttract", "0Menu" }, shown );
		}
	}
}
