using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;

namespace Game
{
	public abstract partial class GameBase
	{
		/// <summary>
		/// A level's outcome. The names standing for one value are the words the callers use for it:
		/// no result, lost, and won from 2 up, one step a star (5 builds 2 + stars - 1).
		/// PurchasedOrCompleted is the first value past Won, where a LevelState's Won (3) lands
		/// when cast to Results (GroupsDescription.ChangeState).
		/// </summary>
		public enum Results
		{
			None = 0,
			Nothing = None,
			Undecided = None,
			Incomplete = None,
			Unknown = None,
			Lost = 1,
			Won = 2,
			Win = Won,
			Completed = Won,
			LostChanged_Restart = Won,
			PurchasedOrCompleted = Won + 1,
		}

		public enum GameModes { Normal, NonInteractive }

		public enum Zoom { None, Screen, Mouse, Auto }

		/// <summary>
		/// The functions of GUI controls that GameBase handles itself (the shop has its own).
		/// </summary>
		public enum ButtonFunctions { Exit, ToggleFullScreen, UseCustomMouseCursor, WikiForward, WikiBackward, ScrollCanvas }

		/// <summary>
		/// A class named in a GUI definition line: LoadGUI creates it and hands it each control
		/// created from that line, with the line's argument string.
		/// </summary>
		public interface GUIFunction
		{
			void OnControlCreated( XControl control, string arguments );
		}

		public delegate void ActionRef<T1, T2>( T1 arg1, ref T2 arg2 );
		public delegate void ActionRef<T1, T2, T3>( T1 arg1, T2 arg2, ref T3 arg3 );
		public delegate void ActionRef<T1, T2, T3, T4, T5, T6>( T1 arg1, T2 arg2, T3 arg3, T4 arg4, ref T5 arg5, T6 arg6 );

		/// <summary>
		/// Set once the end-level handler has pushed Restart or Start.
		/// </summary>
		bool EndLevelHandled;

		private sealed partial class GuiControlScope
		{
			/// <summary>
			/// Confirmed exit from the first level: the game ends.
			/// </summary>
			void ExitGame()
			{
				root.game.OnExiting( root.game, EventArgs.Empty );
				root.game.Exit();
			}
		}

		private sealed class RootScope
		{
			public GameBase game;
			public string level;
			public List<Sprite> disabled;
			public Action<Button> keepEscapePressed;
			public int previousControlsCount;
			public int startButtonSearch;
		}

		private sealed class SoundsScope
		{
			public List<string> restoreSounds = new List<string>( new string[ 1 ] );

			/// <summary>
			/// Plays the named sounds looped: slot 0 is the song, the others ambient sounds. A
			/// slot whose name changes fades its old sound out; null or empty names play nothing.
			/// </summary>
			public void HandleSounds( List<string> sounds )
			{
				var game = (GameBase)Instance;
				for ( var i = 0; i < Math.Max( sounds.Count, game.currentSounds.Count ); i++ )
				{
					var name = i < sounds.Count ? sounds[ i ] : null;
					if ( i < game.currentSounds.Count && game.currentSounds[ i ].Key == name )
						continue;
					if ( i < game.currentSounds.Count && game.currentSounds[ i ].Value != null )
						game.silence.Add( game.currentSounds[ i ] );
					SoundEffectInstance sound = null;
					var soundEffect = string.IsNullOrEmpty( name ) ? null : game.ContentLoad<SoundEffect>( name );
					if ( soundEffect != null )
					{
						sound = soundEffect.CreateInstance();
						sound.IsLooped = true;
						sound.Volume = i == 0 ? game.MusicVolume : game.AmbientVolume;
						sound.Play();
					}
					var entry = new KeyValuePair<string, SoundEffectInstance>( name, sound );
					if ( i < game.currentSounds.Count )
						game.currentSounds[ i ] = entry;
					else
						game.currentSounds.Add( entry );
				}
			}
		}

		private sealed class SpotsScope
		{
			public List<GroupsDescription.Group> groups = new List<GroupsDescription.Group>();
			public bool loadSuccessful;
			public DecorativeTile textDisplayDecorativeTile, textDisplayLoad, textLoop;
			public Dictionary<int, List<DecorativeTile>> textDisplayRanks = new Dictionary<int, List<DecorativeTile>>();
			public int currentTextDisplayRank, finalTextDisplayRank;
			public bool detachAll;
			public List<string> nextSounds = new List<string>( new string[ 1 ] );
		}

		private sealed class OnceScope
		{
			/// <summary>
			/// True when the level is newly recorded as auto-loaded once under the number.
			/// </summary>
			public Func<string, int, bool> CheckAutoloadOnce = AddAutoloadOnce;
		}

		private sealed partial class StyleScope
		{
			public RootScope root;
			/// <summary>
			/// The style of each control state (Default, Over, Push, then the Disabled ones), as
			/// the DefaultControl ... lines set it (ParseStyleLine).
			/// </summary>
			public SpriteFontWrapper[] font = new SpriteFontWrapper[ 6 ];
			public Color?[] textColor = new Color?[ 6 ];
			public Vector2?[] textScale = new Vector2?[ 6 ];
			public string[] sound = new string[ 6 ];
			public string[][] particle = { new string[ 0 ], new string[ 0 ], new string[ 0 ], new string[ 0 ], new string[ 0 ], new string[ 0 ] };
			public bool gSingleLineText;
			public Action<Button> loadSelected;
			public Action<bool> selectNextPreviousSpot;
			public bool passNoFade;
			public Control wentToLevelsInFolder, exitButton;
			public Slider scrollCanvas;
			public DecorativeTile scrollableCanvas;
			public List<ScrollableCanvasItem> scrollableCanvasItems = new List<ScrollableCanvasItem>();
			public uint ScrollableCanvasItemsLimitCount;
			public Dictionary<string, KeyValuePair<List<int>, List<DecorativeTile>>> addedDecorativeTilesFiles = new Dictionary<string, KeyValuePair<List<int>, List<DecorativeTile>>>();
			public DecorativeTile textDisplayDecorativeTileTemplate;
			/// <summary>
			/// Per entry: the sub-screens it belongs to, its visibility (control, emitter) there,
			/// and the control and emitter.
			/// </summary>
			public List<KeyValuePair<List<uint>, KeyValuePair<KeyValuePair<bool, bool>, KeyValuePair<Control, IDrawable>>>> subScreen = new List<KeyValuePair<List<uint>, KeyValuePair<KeyValuePair<bool, bool>, KeyValuePair<Control, IDrawable>>>>();
			public uint currentSubScreen;
			public KeyValuePair<List<string>, Control> languages = new KeyValuePair<List<string>, Control>( new List<string>(), null );
			public List<KeyValuePair<Control, int>> slots = new List<KeyValuePair<Control, int>>();
			public string line, textInput;
			public int dynamicListItemRepeatTarget;

			Action<GameTime> SaveSettingsNextFrameIfChanged { get { return SaveSettingsIfChangedOnce; } }

			float GetSpeedButtonSpeed( int speedButton ) { return root.game.GetSpeed( speedButton ); }
		}

		public partial class Shop
		{
			internal sealed class ShopControlScope
			{
				public Shop shop;
				public Control control;
				public ButtonFunctions buttonFunction;
				public ReadOnlyCollection<string> arguments;
				public Particle.Emitter emitter;
			}

			internal sealed class ShopItemConditions
			{
				public List<int> conditions = new List<int>();
			}

			internal sealed partial class ShopItemExtensionScope
			{
				public ShopItemConditions conditionsEntry;
				public ShopControlScope closure;
				public Action onLevelLoaded;
			}
		}
	}
}
