using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Form = System.Windows.Forms.Form;
using MouseButtons = System.Windows.Forms.MouseButtons;
using MouseEventArgs = System.Windows.Forms.MouseEventArgs;
using Engine;
using Game;
using Xunit;
using Vector2 = Microsoft.Xna.Framework.Vector2;

namespace Tests.Shop
{
	public class ShopTests
	{
		static readonly string playerInfo = Path.Combine( Environment.GetFolderPath( Environment.SpecialFolder.LocalApplicationData ), "Game", "Slot0", "PlayerInfo.ini" );

		static T Field<T>( Type type, string name, object target )
		{
			return (T)type.GetField( name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic ).GetValue( target );
		}

		/// <summary>The button made on the host tile of that content name.</summary>
		static Button Button( GameBase game, string name )
		{
			return Field<List<Sprite>>( typeof( GameBase ), "controls", game ).OfType<Button>().First( button => button.Texture != null && button.Texture.Name == name );
		}

		/// <summary>Names of the visible emitters on the shop's layer (previews and icons).</summary>
		static string[] Shown()
		{
			return Particle.Emitters.Where( emitter => emitter.Visible && emitter.Layer == 998 && !( emitter is DecorativeTile ) ).Select( emitter => emitter.Name ).ToArray();
		}

		/// <summary>The texts shown on the visible tiles (the shop's info panels).</summary>
		static string Texts( GameBase game )
		{
			var texts = "";
			foreach( var handler in Field<Delegate>( typeof( GameBase ), "updateEnds", game ).GetInvocationList() )
				if( handler.Target != null && handler.Target.GetType().Name == "MultilineTextDisplay" && Field<DecorativeTile>( handler.Target.GetType(), "decorativeTile", handler.Target ).Visible )
					foreach( var page in Field<List<List<string>>>( handler.Target.GetType(), "pages", handler.Target ) )
						texts += string.Join( " ", page ) + "|";
			return texts;
		}

		/// <summary>Moves the mouse over the button, as the window reports it.</summary>
		static void Hover( Button button )
		{
			var form = (Form)System.Windows.Forms.Control.FromHandle( EngineApp.Instance.WindowHandle );
			var at = Vector2.Transform( button.Position, Microsoft.Xna.Framework.Matrix.Invert( Sprite.Layers[ button.Layer ].FromViewport ) ) + new Vector2( form.ClientSize.Width, form.ClientSize.Height ) / 2;
			typeof( System.Windows.Forms.Control ).GetMethod( "OnMouseMove", BindingFlags.Instance | BindingFlags.NonPublic ).Invoke( form, new object[] { new MouseEventArgs( MouseButtons.None, 0, (int)at.X, (int)at.Y, 0 ) } );
		}

		/// <summary>
		/// Starts the game as Program.Main does with the profile's PlayerInfo.ini holding
		/// playerInfo (put back after), opens the shop from the main menu, then runs the steps one
		/// after the other whenever the game is idle (input enabled).
		/// </summary>
		static void Run( string playerInfo, params Action<GameApp>[] steps )
		{
			var saved = File.Exists( ShopTests.playerInfo ) ? File.ReadAllBytes( ShopTests.playerInfo ) : null;
			Directory.CreateDirectory( Path.GetDirectoryName( ShopTests.playerInfo ) );
			File.WriteAllText( ShopTests.playerInfo, playerInfo );
			// A new start: the shop (its statics) reads the profile again.
			foreach( var name in new[] { "state", "Instance", "lastDisplayedCredits" } )
				typeof( GameBase.Shop ).GetField( name, BindingFlags.Static | BindingFlags.NonPublic ).SetValue( null, null );
			try
			{
				var game = new GameApp( new string[ 0 ] );
				// Without profiles the first screen asks for one (the menu tests' job): not here.
				game.OnLevelLoaded += () => game.Settings.Assignments.Remove( "NewProfileDialog" );
				var all = new List<Action<GameApp>> { g => Button( g, "Menus\\Shop" ).DoPush() };
				all.AddRange( steps );
				var step = 0;
				var frames = 0;
				game.UpdateEnds += time =>
				{
					if( Input.Enabled && ++frames % 20 == 0 )
						all[ step++ ]( game );
					if( step == all.Count || frames > 3000 )
						EngineApp.Instance.SetNeedExit();
				};
				game.Run();
				Assert.Equal( all.Count, step );
			}
			finally
			{
				if( saved != null ) File.WriteAllBytes( ShopTests.playerInfo, saved );
				else File.Delete( ShopTests.playerInfo );
			}
		}

		[Fact]
		public void ShopShowsItemsPricesAndCredits()
		{
			string level = null, credits = null, info = null;
			string[] shown = null;
			Run( "[Credits]\n200\n", game =>
			{
				level = game.Level;
				credits = Button( game, "Shop\\Credits" ).Text;
				shown = Shown();
				Hover( Button( game, "Shop\\Slot0" ) );
			}, game => info = Texts( game ) );

			Assert.Equal( "Shop\\Shop", level );
			Assert.Equal( "200", credits );
			// The previews of both items and their icons on the select buttons.
			Assert.Equal( new[] { "Laser", "Shield" }, shown.Distinct().OrderBy( name => name ) );
			Assert.Equal( "Laser|A beam that melts what it meets.|50 - 80|", info );
		}

		[Fact]
		public void BuyingTakesCreditsOwnsTheItemAndIsReadBackAtTheNextStart()
		{
			ulong bought = 0, refused = 0;
			bool shieldShown = true, changeIconShown = false;
			string[] shown = null;
			string saved = null;
			Run( "[Credits]\n100\n",
				game => Button( game, "Shop\\Slot0" ).DoPush(),
				game => Button( game, "Shop\\BuyLaser1" ).DoPush(),
				game =>
				{
					bought = GameBase.Shop.Credits;
					// The owned item's Change button shows its icon at once.
					changeIconShown = Particle.Emitters.Any( emitter => emitter.Visible && !( emitter is DecorativeTile ) && emitter.Position == Button( game, "Shop\\Change0" ).Position );
					Button( game, "Shop\\Slot1" ).DoPush();
				},
				// 20 credits are too few for the shield (120): it is not selected.
				game => { refused = GameBase.Shop.Credits; shieldShown = Button( game, "Shop\\BuyShield0" ).Visible; saved = File.ReadAllText( playerInfo ); } );
			Assert.Equal( 20UL, bought );
			Assert.True( changeIconShown );
			Assert.Equal( 20UL, refused );
			Assert.False( shieldShown );
			// Variant 1 of item 0 is stored as 1 + 1 in the item's two bits.
			Assert.Contains( "[Variants]\n2\n", saved.Replace( "\r", "" ) );

			Run( saved, game => shown = Shown() );
			Assert.Equal( 20UL, GameBase.Shop.Credits );
			Assert.Contains( "LaserBlue", shown );
		}

		[Fact]
		public void ChangingAnOwnedItemsVariantChangesItsPreview()
		{
			string[] before = null, after = null;
			Run( "[Credits]\n100\n\n[Variants]\n1\n",
				game => { before = Shown(); Button( game, "Shop\\Change0" ).DoPush(); },
				game => Button( game, "Shop\\BuyLaser1" ).DoPush(),
				game => after = Shown() );
			Assert.Contains( "LaserRed", before );
			Assert.DoesNotContain( "LaserBlue", before );
			Assert.Contains( "LaserBlue", after );
			Assert.DoesNotContain( "LaserRed", after );
			// The change price of the variant.
			Assert.Equal( 90UL, GameBase.Shop.Credits );
		}

		[Fact]
		public void CreditsWonInALevelArriveInTheShop()
		{
			var counted = new List<int>();
			string saved = null;
			var steps = new List<Action<GameApp>>
			{
				game => Button( game, "Shop\\Back" ).DoPush(),
				game =>
				{
					// What a won level hands over (Shooter.Types.cs), then back to the shop.
					GameBase.Shop.Credits += 30;
					Button( game, "Menus\\Shop" ).DoPush();
					game.UpdateEnds += time => { if( game.Level == "Shop\\Shop" && Input.Enabled ) counted.Add( int.Parse( Button( game, "Shop\\Credits" ).Text ) ); };
				},
			};
			// The count takes a second of game time.
			steps.AddRange( Enumerable.Repeat<Action<GameApp>>( game => System.Threading.Thread.Sleep( 400 ), 5 ) );
			steps.Add( game => saved = File.ReadAllText( playerInfo ) );
			Run( "[Credits]\n100\n\n[Variants]\n1\n", steps.ToArray() );
			// The count runs up from what the shop showed last to the new credits.
			Assert.InRange( counted.First(), 100, 129 );
			Assert.Equal( counted.OrderBy( credits => credits ), counted );
			Assert.Equal( 130, counted.Last() );
			Assert.Contains( "[Credits]\n130\n", saved.Replace( "\r", "" ) );
		}
	}
}
