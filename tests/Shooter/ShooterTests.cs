using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Control = System.Windows.Forms.Control;
using Engine;
using Game;
using Microsoft.Xna.Framework;
using Xunit;

namespace Tests.Shooters
{
	/// <summary>
	/// Plays Content/Shooter.lvl as Game.exe does: a GameApp runs, GameBase loads the level, the
	/// steps run one per frame at UpdateEnds until one returns true, then the loop stops.
	/// </summary>
	public class ShooterTests
	{
		static GameApp game;
		static EngineApp app;
		static DateTime loaded;

		static void Play( params Func<bool>[] steps ) { Play( "Worlds\\One\\1.lvl", steps ); }

		/// <summary>Loads the level (World One's first, as the level select does, or a screen) and runs the steps.</summary>
		static void Play( string level, params Func<bool>[] steps )
		{
			var previous = global::Game.Game.Instance;
			var instance = typeof( global::Game.Game ).GetProperty( "Instance" );
			if( game == null )
			{
				game = new GameApp( false, new Vector2( 800, 600 ), false, new string[ 0 ] );
				app = EngineApp.Instance;
				game.OnLevelLoaded += () => loaded = DateTime.Now;
				game.Content.RootDirectory = Path.Combine( AppDomain.CurrentDomain.BaseDirectory, "Content" );
			}
			instance.SetValue( null, game );
			EngineApp.Init( app );
			// As after the end-level screen of an earlier play, with no key held by an earlier game.
			Input.Enabled = true;
			typeof( Microsoft.Xna.Framework.Game ).GetProperty( "KeyboardState", BindingFlags.Static | BindingFlags.NonPublic ).SetValue( null, new Microsoft.Xna.Framework.Input.KeyboardState() );
			// The player's files (credits, progress, achievements, easy mode; the play-test log) are put back after the play.
			var files = new[] { PlayerInfo, Storage( "Evaluation.txt" ), Storage( GameBase.Slot + "Achievements" ) };
			var kept = Array.ConvertAll( files, file => File.Exists( file ) ? File.ReadAllBytes( file ) : null );
			var step = -1;
			var end = DateTime.Now.AddSeconds( 60 );
			Exception failure = null;
			Action<GameTime> update = time =>
			{
				if( step == -1 && Input.Enabled )
				{
					// The button held when the last game's window closed is let go.
					Raise( "MouseUp", new MouseEventArgs( MouseButtons.Left, 1, 0, 0, 0 ) );
					step = 0;
					typeof( GameBase ).GetField( "level", BindingFlags.Instance | BindingFlags.NonPublic ).SetValue( game, level );
					typeof( GameBase ).GetMethod( "LoadLevel", BindingFlags.Instance | BindingFlags.NonPublic, null, Type.EmptyTypes, null ).Invoke( game, null );
				}
				else
					try
					{
						if( step >= 0 && step < steps.Length && steps[ step ]() )
							step++;
					}
					catch( Exception e )
					{
						failure = e;
					}
				if( failure != null || step == steps.Length || DateTime.Now > end )
				{
					// The level is left behind as the game's next load would: its objects, controls and tiles disposed in the loop.
					while( GameObject.GameObjects.Count > 0 )
						GameObject.GameObjects[ 0 ].Dispose();
					foreach( var control in Field<List<Sprite>>( game, "controls" ).ToArray() )
						control.Dispose();
					typeof( GameBase ).GetMethod( "NewLevel", BindingFlags.Instance | BindingFlags.NonPublic ).Invoke( game, null );
					EngineApp.Instance.SetNeedExit();
				}
			};
			game.UpdateEnds += update;
			try
			{
				game.Run();
			}
			finally
			{
				game.UpdateEnds -= update;
				instance.SetValue( null, previous );
				Input.Enabled = true;
				for( var i = 0; i < files.Length; i++ )
					if( kept[ i ] != null )
						File.WriteAllBytes( files[ i ], kept[ i ] );
					else
						File.Delete( files[ i ] );
			}
			if( failure != null )
				throw failure;
			Assert.Equal( steps.Length, step );
		}

		static string Storage( string file ) { return Path.Combine( Environment.GetFolderPath( Environment.SpecialFolder.LocalApplicationData ), "Game", file.Replace( '\\', '/' ) ); }

		static string PlayerInfo { get { return Storage( GameBase.Slot + GameBase.PlayerInfo ); } }

		static Form Window { get { return (Form)Control.FromHandle( EngineApp.Instance.WindowHandle ); } }

		/// <summary>Moves the mouse onto the cell (of layer 0, or the point of another layer) and presses or releases the left button there.</summary>
		static void Mouse( Vector2 cell, string handler, int layerIndex = 0 )
		{
			var layer = Sprite.Layers[ layerIndex ];
			var pixel = Vector2.Transform( cell + .5f * new Vector2( layer.Base.Width, layer.Base.Height ) / new Vector2( layer.Viewport.IsometricTranslation.X.X, layer.Viewport.IsometricTranslation.Y.Y ), Matrix.Invert( layer.FromViewport ) );
			Raise( handler, new MouseEventArgs( MouseButtons.Left, 1, (int)pixel.X, (int)pixel.Y, 0 ) );
		}

		/// <summary>Raises the window's mouse event (MouseMove, MouseDown, MouseUp) as the window system does.</summary>
		static void Raise( string handler, MouseEventArgs e )
		{
			typeof( Control ).GetMethod( "On" + handler, BindingFlags.Instance | BindingFlags.NonPublic ).Invoke( Window, new object[] { e } );
		}

		static List<T> Items<T>( Vector2 cell ) where T : GameObject
		{
			var items = new List<T>();
			foreach( var item in GameObject.GameObjects[ cell ] )
				if( item is T && !( (object)item is Item && ( (Item)item ).Disposing ) )
					items.Add( (T)(object)item );
			return items;
		}

		/// <summary>A step that waits the given seconds.</summary>
		static Func<bool> Wait( double seconds )
		{
			var until = DateTime.MaxValue;
			return () => DateTime.Now >= ( until == DateTime.MaxValue ? until = DateTime.Now.AddSeconds( seconds ) : until );
		}

		/// <summary>Steps that click the cell: move there, wait for the aim, press, release.</summary>
		static Func<bool>[] Click( Func<Vector2> cell, int layer = 0 )
		{
			return new[] { () => { Mouse( cell(), "MouseMove", layer ); return true; }, Wait( .2 ), () => game.SimulationTime > Field<double>( Field<object>( typeof( Shooter ), "manager" ), "levelStartTime" ), () => { Mouse( cell(), "MouseDown", layer ); return true; }, Wait( .1 ), () => { Mouse( cell(), "MouseUp", layer ); return true; } };
		}

		static Shooter Manager { get { foreach( var o in GameObject.GameObjects ) if( o is Shooter ) return (Shooter)o; return null; } }

		static T Field<T>( object target, string name )
		{
			for( var type = target as Type ?? target.GetType(); ; type = type.BaseType )
				if( type.GetField( name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public ) != null )
					return (T)type.GetField( name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public ).GetValue( target is Type ? null : target );
		}

		/// <summary>The level's columns: the pair in rows -4, -3 of the column is of the type with this index.</summary>
		static readonly string[] Types = { "Red", "Green", "Blue", "Yellow" };
		static int PairColumn( Item.TypeClass type ) { return new[] { 0, 1, -2, -1 }[ Array.IndexOf( Types, type.Name ) ]; }

		/// <summary>Waits for the level to be loaded and for clicks to count (a second after input comes back).</summary>
		static IEnumerable<Func<bool>> Start() { return new[] { () => Manager != null && Input.Enabled && ( DateTime.Now - loaded ).TotalSeconds > 1.5 }; }

		[Fact]
		public void ShotRisesAndLandsUnderTheLowestPieceUnlessItsCellIsBlocked()
		{
			var steps = new List<Func<bool>>( Start() );
			Item.TypeClass shot = null;
			steps.Add( () => { shot = Shooter.GetShootItem( 0 ); return true; } );
			steps.AddRange( Click( () => new Vector2( 3, 4 ) ) );
			steps.Add( Wait( 1 ) );
			steps.Add( () =>
			{
				Assert.Same( shot, Assert.Single( Items<Item>( new Vector2( 3, -2 ) ) ).Type );
				GameObject.TypeClass.Get( "Blocker" ).Create( new Vector2( 2, 3 ) );
				return true;
			} );
			steps.AddRange( Click( () => new Vector2( 2, 4 ) ) );
			steps.Add( Wait( 1 ) );
			steps.Add( () => { Assert.Equal( 1u, Field<uint>( Manager, "shotCount" ) ); Assert.Empty( Items<Item>( new Vector2( 2, -2 ) ) ); return true; } );
			Play( steps.ToArray() );
		}

		[Fact]
		public void ThreeConnectedAreRemovedScoredAndDisconnectedPiecesFall()
		{
			var steps = new List<Func<bool>>( Start() );
			var column = 0;
			steps.Add( () =>
			{
				// A fourth piece of the shot's type beside the pair, and below it a piece hanging on the group alone.
				var type = Shooter.GetShootItem( 0 );
				column = PairColumn( type );
				type.Create( new Vector2( column, -2 ) );
				GameObject.TypeClass.Get( "Blocker" ).Create( new Vector2( column, -1 ) );
				return true;
			} );
			steps.AddRange( Click( () => new Vector2( column + 1, 4 ) ) );
			steps.Add( Wait( 2 ) );
			steps.Add( () =>
			{
				for( var y = -4; y <= -1; y++ )
					Assert.Empty( Items<Item>( new Vector2( column, y ) ) );
				Assert.Empty( Items<Item>( new Vector2( column + 1, -2 ) ) );
				// Four of a kind shot directly: Direct worth [1] = 2 mana to every spell button (3 at the start), times ScoreFromManaMultiplier.When1Star 10 score.
				Assert.Equal( 20f, Field<float>( Manager, "score" ) );
				foreach( var button in Field<global::Game.LinkedList<Action<float, Spell.TypeClass>>>( Manager, "spellButtons" ) )
					Assert.Equal( 5f, Field<float>( button.Target, "mana" ) );
				return true;
			} );
			Play( steps.ToArray() );
		}

		[Fact]
		public void RowsComeOnTheTimerAndAfterMissesAndAPieceAtTheShooterRowLoses()
		{
			var steps = new List<Func<bool>>( Start() );
			GameObject top = null;
			steps.Add( () => { top = Assert.Single( Items<Item>( new Vector2( 0, -6 ) ) ); Manager.DropAfterSeconds = .5f; return true; } );
			// The timer stops once it has brought its row in.
			steps.Add( () => top.Position != new Vector2( 0, -6 ) );
			steps.Add( () => { Manager.DropAfterSeconds = 0; return true; } );
			steps.Add( Wait( 1 ) );
			steps.Add( () =>
			{
				Assert.Equal( new Vector2( 0, -5 ), top.Position );
				Assert.Single( Items<Item>( new Vector2( 0, -6 ) ) );
				for( var y = -1; y <= 3; y++ )
					GameObject.TypeClass.Get( "Blocker" ).Create( new Vector2( -3, y ) );
				return true;
			} );
			// Four misses: two pieces each under the blocker of column -4 and the miss eraser of column 2; the fourth drops a row.
			foreach( var x in new[] { -4, 2, -4 } )
			{
				steps.AddRange( Click( () => new Vector2( x, 4 ) ) );
				steps.Add( Wait( 1 ) );
				steps.Add( () => { Assert.Equal( new Vector2( 0, -5 ), top.Position ); return true; } );
			}
			steps.AddRange( Click( () => new Vector2( 2, 4 ) ) );
			steps.Add( () => game.Result == GameBase.Results.Lost );
			steps.Add( () => { Assert.Equal( new Vector2( 0, -4 ), top.Position ); return true; } );
			Play( steps.ToArray() );
		}

		/// <summary>Steps to a won level: under the coin of column 3 two pieces of the shot's type, the shot makes three and frees the coin.</summary>
		static List<Func<bool>> CoinWin()
		{
			var steps = new List<Func<bool>>( Start() );
			steps.Add( () =>
			{
				var type = Shooter.GetShootItem( 0 );
				Assert.Single( Items<Item>( new Vector2( 3, -3 ) ) ).Dispose();
				type.Create( new Vector2( 3, -3 ) );
				type.Create( new Vector2( 3, -2 ) );
				return true;
			} );
			steps.AddRange( Click( () => new Vector2( 3, 4 ) ) );
			return steps;
		}

		[Fact]
		public void CollectedCoinWinsTheLevelAndEachLevelEndIsLogged()
		{
			var steps = CoinWin();
			steps.Insert( 0, () => { File.Delete( Storage( "Evaluation.txt" ) ); return true; } );
			steps.Add( () => game.Result != GameBase.Results.Undecided );
			steps.Add( () =>
			{
				Assert.True( game.Result >= GameBase.Results.Won );
				Assert.Empty( Items<Coin>( new Vector2( 3, -4 ) ) );
				Assert.EndsWith( "1_1234ABCD-10/20 - Lost Count: 0 Average Win Shots: 1 Individual Win Shots: 1", Assert.Single( File.ReadAllLines( Storage( "Evaluation.txt" ) ) ) );
				return true;
			} );
			Play( steps.ToArray() );
		}

		static global::Game.Button Find( string text ) { return Field<List<Sprite>>( game, "controls" ).OfType<global::Game.Button>().FirstOrDefault( control => control.Text == Localization.Translate( text ).Replace( '_', ' ' ) ); }

		/// <summary>A step that pushes the button with this text once it shows and input is on.</summary>
		static Func<bool> Push( string text )
		{
			return () =>
			{
				var button = Find( text );
				if( button == null || !button.Enabled || !Input.Enabled )
					return false;
				button.DoPush();
				return true;
			};
		}

		[Fact]
		public void WinWithFewShotsGivesThreeStarsOnTheResultsScreenCreditsAndSavedProgress()
		{
			var credits = 0ul;
			// From the level select, as the player comes to the level, with no progress yet.
			var steps = new List<Func<bool>> { () => { File.Delete( PlayerInfo ); File.Delete( Storage( GameBase.Slot + "Achievements" ) ); credits = GameBase.Shop.Credits; return true; }, Push( "World_One" ), Push( "1" ) };
			steps.AddRange( CoinWin() );
			steps.Add( () => game.Result != GameBase.Results.Undecided );
			steps.Add( () => System.Linq.Enumerable.Any( DecorativeTile.DecorativeTiles, tile => tile.Name == "WonTitle" ) );
			steps.Add( Wait( 1 ) );
			steps.Add( () =>
			{
				// One shot is within Stars.ShotsForThree: three stars, shown by three ResultStar controls.
				Assert.Equal( GameBase.Results.Won + 2, game.Result );
				Assert.Equal( 3, Field<System.Collections.IList>( typeof( Shooter ).GetNestedType( "Result", BindingFlags.NonPublic ), "stars" ).Count );
				Assert.True( GameBase.Shop.Credits > credits );
				Assert.True( File.Exists( Storage( GameBase.Slot + "Achievements" ) ) );
				return true;
			} );
			// The star tally (1 s), the score times the star factor (1 s), then the score counts into the reward over ScoreToRewardDisplayDuration (2 s): it ends at 0 and the credited reward.
			steps.Add( Wait( 4 ) );
			steps.Add( () =>
			{
				var result = typeof( Shooter ).GetNestedType( "Result", BindingFlags.NonPublic );
				Assert.Equal( "0", Field<global::Game.Control>( result, "scoreDisplayText" ).Text );
				Assert.Equal( "+" + ( GameBase.Shop.Credits - credits ), Field<global::Game.Control>( result, "rewardDisplayText" ).Text );
				return true;
			} );
			// The Won screen's main menu button leads back to the level select and saves the first level's state (4 bits): Won (3) + 2 for three stars.
			steps.Add( Push( "Main_menu" ) );
			steps.Add( () => game.Level == "Menus\\Levels" );
			steps.Add( () => { Assert.Equal( 5ul, ulong.Parse( File.ReadAllLines( PlayerInfo ).Single( line => line.StartsWith( "Worlds\\One " ) ).Split()[ 1 ] ) & 0xF ); return true; } );
			// World One then shows the level won with three stars and the next one open.
			steps.Add( Push( "World_One" ) );
			steps.Add( () => Find( "2" ) != null && Input.Enabled );
			steps.Add( () => { Assert.Equal( "Menus\\LevelButton_Won3", Find( "1" ).Texture.Name ); Assert.Equal( "Menus\\LevelButton_Visited", Find( "2" ).Texture.Name ); return true; } );
			Play( "Menus\\Levels.lvl", steps.ToArray() );
		}

		[Fact]
		public void HudGoalTextShowsTheShootersValue()
		{
			var steps = new List<Func<bool>>( Start() );
			// The HUD's text shows "3 stars: 10 shots" once the level's GUI is made; unfilled, it would stay "{0}".
			steps.Add( () => Field<List<Sprite>>( game, "controls" ).Any( control => control.Text == String.Format( Localization.Translate( "Shots_for_three_stars" ), Manager.Stars.ShotsForThree ) ) );
			Play( steps.ToArray() );
		}

		[Fact]
		public void ClickOnThePreviewSwitchesTheNextItemAndDoesNotShoot()
		{
			var steps = new List<Func<bool>>( Start() );
			Item.TypeClass current = null, next = null;
			global::Game.Control button = null;
			steps.Add( () =>
			{
				current = Shooter.GetShootItem( 0 );
				next = Shooter.GetShootItem( 1 );
				button = Assert.Single( Field<List<global::Game.Control>>( Manager, "controls" ), control => control.Position == new Vector2( -560, 320 ) );
				// The preview shows the next item.
				Assert.Contains( Particle.Emitters, emitter => emitter.Name == next.Name && emitter.Position == button.Position );
				return true;
			} );
			steps.AddRange( Click( () => button.Position, 998 ) );
			steps.Add( Wait( .5 ) );
			steps.Add( () =>
			{
				Assert.Same( next, Shooter.GetShootItem( 0 ) );
				Assert.Same( current, Shooter.GetShootItem( 1 ) );
				Assert.Contains( Particle.Emitters, emitter => emitter.Name == current.Name && emitter.Position == button.Position );
				Assert.Equal( 0u, Field<uint>( Manager, "shotCount" ) );
				return true;
			} );
			Play( steps.ToArray() );
		}

		static int Count( string type ) { return GameObject.GameObjects.Count( o => o.Type != null && o.Type.Name == type && !( (Item)o ).Disposing ); }

		[Fact]
		public void SpellsWithManaAreChosenAndDoWhatTheirSettingsSay()
		{
			var steps = new List<Func<bool>>( Start() );
			var yellows = 0;
			Func<string, IEnumerable<Func<bool>>> choose = spell => Click( () => new Vector2( 560, new[] { "FireBall", "Tendril", "Lightning", "Flood" }.ToList().IndexOf( spell ) * 100 - 160 ), 998 );
			// FireBall (radius 1) shot into column 1 lands under its pair and takes the lower one.
			steps.AddRange( choose( "FireBall" ) );
			steps.Add( () => Shooter.GetShootItem( 0 ) is FireBall.TypeClass );
			steps.AddRange( Click( () => new Vector2( 1, 4 ) ) );
			steps.Add( Wait( 1.5 ) );
			steps.Add( () => { Assert.Empty( Items<Item>( new Vector2( 1, -3 ) ) ); Assert.Single( Items<Matchable>( new Vector2( 1, -4 ) ) ); return true; } );
			// Its mana is spent: it can't be chosen again.
			steps.AddRange( choose( "FireBall" ) );
			steps.Add( () => !( Shooter.GetShootItem( 0 ) is Spell.TypeClass ) );
			// Tendril is placed: only on a spell target, and takes it.
			steps.AddRange( choose( "Tendril" ) );
			steps.AddRange( Click( () => new Vector2( -4, -2 ) ) );
			steps.Add( Wait( .5 ) );
			steps.Add( () => Shooter.GetShootItem( 0 ) is Tendril.TypeClass );
			steps.AddRange( Click( () => new Vector2( -4, -3 ) ) );
			steps.Add( Wait( 1.5 ) );
			steps.Add( () => { Assert.Empty( Items<Item>( new Vector2( -4, -3 ) ) ); Assert.Single( Items<Matchable>( new Vector2( -4, -4 ) ) ); yellows = Count( "Yellow" ); return true; } );
			// Lightning (DeleteCount 2) shot under a yellow takes it and one more yellow.
			steps.AddRange( choose( "Lightning" ) );
			steps.AddRange( Click( () => new Vector2( -1, 4 ) ) );
			steps.Add( Wait( 1.5 ) );
			steps.Add( () => { Assert.Equal( yellows - 2, Count( "Yellow" ) ); return true; } );
			// Flood (static, DeleteCount 8) clears the eight rows above the shooter: rows -4 and -3 of the field.
			steps.AddRange( choose( "Flood" ) );
			steps.AddRange( Click( () => new Vector2( 0, 4 ) ) );
			steps.Add( Wait( 1.5 ) );
			steps.Add( () =>
			{
				for( var x = -4; x <= 3; x++ )
					Assert.Empty( Items<Matchable>( new Vector2( x, -3 ) ) );
				return true;
			} );
			Play( steps.ToArray() );
		}

		[Fact]
		public void EasyModeToggleAsksSavesRestartsAndLeavesOneTypeOutOfNewRows()
		{
			var easyMode = typeof( Shooter ).GetField( "easyMode", BindingFlags.Static | BindingFlags.NonPublic );
			var steps = new List<Func<bool>>( Start() );
			var started = DateTime.MinValue;
			steps.AddRange( Click( () => new Vector2( 560, 320 ), 998 ) );
			steps.Add( () => DecorativeTile.DecorativeTiles.Any( tile => tile.Name == "Yes" ) );
			steps.Add( () => { started = loaded; return true; } );
			steps.AddRange( Click( () => new Vector2( -200, 460 ), 998 ) );
			steps.Add( () => loaded != started );
			steps.AddRange( Start() );
			steps.Add( () =>
			{
				Assert.Equal( "True", easyMode.GetValue( null ).ToString() );
				Assert.Contains( "[EasyMode]\nTrue", File.ReadAllText( PlayerInfo ) );
				Manager.DropAfterSeconds = .5f;
				return true;
			} );
			steps.Add( Wait( .7 ) );
			steps.Add( () => { Manager.DropAfterSeconds = 0; return true; } );
			steps.Add( Wait( 1 ) );
			steps.Add( () =>
			{
				// The new top row is drawn without Yellow (RemoveForEasyMode).
				for( var x = -4; x <= 3; x++ )
					Assert.NotEqual( "Yellow", Assert.Single( Items<Item>( new Vector2( x, -6 ) ) ).Type.Name );
				return true;
			} );
			try
			{
				Play( steps.ToArray() );
			}
			finally
			{
				easyMode.SetValue( null, Activator.CreateInstance( easyMode.FieldType ) );
			}
		}
	}
}
