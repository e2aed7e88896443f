/*
 * Holds the game-wide, per-user and per-level settings containers, plus GameBase helpers that open
 * a GUI level on top of the current one. GoToGUI, HandleMenu and the new-profile callback follow
 * the same steps. They append ".lvl" if missing and scan levels for both the current and target
 * index. Then they set LoadAdditiveTo to the current level, call ChangeLevel with the index
 * difference and clear LoadAdditiveTo again. The ProfileName GUI function loads saved profiles
 * slot by slot on first use, restores the selected profile from Settings.ini and keeps its
 * control's text in step with profile changes. Comparison helpers order decoration layers and
 * tiles, and the slider handler turns a slider value into a simulation rate.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;

using Microsoft.Xna.Framework;

namespace Game
{
    public abstract partial class GameBase : Game
    {
        /// <summary>
        /// Game-wide configuration whose defaults come from the field initializers; the
        /// dictionaries and lists are readonly references, so they are filled in place and never
        /// replaced.
        /// </summary>
        public class SettingsValue
        {
            public Vector2 BaseSize = Vector2.Zero;
            public string BackGroundColorRGBA;
            public string EditorBackGroundColorRGBA;
            public Vector2 ClippingSize = Vector2.Zero;
            public Vector2 EditorGrid = Vector2.Zero;
            public Vector2 EditorGridOffset = Vector2.Zero;
            public ulong InternedSortedSpriteBatchMaxDelayedDisposals;
            public float InternedSortedSpriteBatchDisposalsPerSecond;
            public readonly Dictionary<string, uint> InternedSortedSpriteBatchPreloadAmounts = new Dictionary<string, uint>();
            public Vector2 FieldSize = Vector2.One;
            public string SortedSpriteBatchHorizontalSortingOrder;
            public float DecorationEditorTurnPerSecond = 90;
            public bool TouchPanel;
            public bool WindowedIsBorderless;
            public float FadeDuration = .5f;
            public string EditorFolderColorNameOrARGB = "LightGray";
            public readonly Dictionary<string, float> AnimationSpeedMultipliers = new Dictionary<string, float>();
            public readonly Dictionary<string, string> FontSpacing = new Dictionary<string, string>();
            public readonly Dictionary<string, string> AttachedDecorativeTiles = new Dictionary<string, string>();
            public readonly Dictionary<string, string> EditorAttachedDecorativeTiles = new Dictionary<string, string>();
            public readonly Dictionary<string, string> Assignments = new Dictionary<string, string>();
            public float PixelScale = 1;
            public bool MinimizeWhenInactive;
            public string DefaultTileSet;
            public float EndLevelLatency;
            public bool WinToNextLevel;
            public bool LoseExitsLevel;
            public bool Preload = true;
            public readonly List<string> AdjustToWideAspectRatio = new List<string>();
            public float SmallPixelScale;
            public bool FlattenBackground;
            public bool DecorationLayersUseGameScale = true;
            public Vector2 WindowedDefaultSize = Vector2.Zero;
            public bool WindowedAllowUserResizing = true;
            public bool FractionalScaling = true;
            public readonly List<string> AmbientDefaults = new List<string>();
            public readonly List<float> Speeds = new List<float>();
            public float TextCharactersPerSecond = float.PositiveInfinity;
            public readonly List<string> TextBorderLeftTopRightBottomOrAll = new List<string>();
            public readonly List<string> ControlDefaults = new List<string>();
            public float MaxZoomOut = 1;
            public readonly List<float> AutoZoomBorderLeftTopRightBottom = new List<float>();
            public readonly List<float> AutoZoomSteps = new List<float>();
            public bool AutoZoomDecorationLayers = true;
            public Zoom EditorZoom_None_Screen_Mouse;
            public readonly List<string> ExcludeFromPlayback = new List<string>();
            public readonly List<string> ExcludeSoundsFromPreload = new List<string>();

            public static class FontSpacingInfo
            {
                /// <summary>
                /// Static, so one table is shared by every SettingsValue instance, keyed by font
                /// wrapper.
                /// </summary>
                public static readonly Dictionary<SpriteFontWrapper, float> LineOffsetMultipliers = new Dictionary<SpriteFontWrapper, float>();
            }
        }

        /// <summary>
        /// Static and null at start, so one set of user settings is shared by all GameBase
        /// instances once assigned.
        /// </summary>
        protected static UserSettingsValue UserSettings = null;

        /// <summary>
        /// Per-user preferences; all three volumes start at 0.65 and full screen is on by default.
        /// </summary>
        public class UserSettingsValue
        {
            public bool UseCustomMouseCursor;
            public string Language;
            public float SoundsVolume = .65f;
            public float MusicVolume = .65f;
            public float AmbientVolume = .65f;
            public bool IsFullScreen = true;
            public Vector2 WindowedSize = Vector2.Zero;
        }

        protected static bool _playbackRecording = false;

        public partial class Playback
        {
            /// <summary>
            /// Exposes GameBase's protected recording flag read-only, so code outside GameBase can
            /// check it but not set it.
            /// </summary>
            public static bool Recording
            {
                get
                {
                    return GameBase._playbackRecording;
                }
            }
        }

        public class LevelSettingsValue
        {
            /// <summary>
            /// A ReadOnlyCollection that still lets code append to it or empty it, by going through
            /// the protected Items list it wraps.
            /// </summary>
            public class ReadOnlyCollectionWithAdd<T> : ReadOnlyCollection<T>
            {
                public ReadOnlyCollectionWithAdd(IList<T> list)
                    : base(list)
                { }

                public void Add(T item)
                {
                    // Items is the list passed to the constructor, so adding here changes that
                    // list too.
                    this.Items.Add(item);
                }

                public void Clear()
                {
                    this.Items.Clear();
                }
            }

            /// <summary>
            /// Outside code sees the sections as read-only apart from Add and Clear; the backing
            /// list is created once per level settings object.
            /// </summary>
            public ReadOnlyCollectionWithAdd<object> Sections
            {
                get
                {
                    return _sections;
                }
            }
            private readonly ReadOnlyCollectionWithAdd<object> _sections = new ReadOnlyCollectionWithAdd<object>(new List<object>());
            public GameModes GameMode;
            public float DefaultSpeed = 1;
            public readonly List<string> Rules = new List<string>();
            public bool StartPaused = true;
            public Vector2 Offset = Vector2.Zero;
            public float Zoom = 1;
            public Zoom Zoom_None_Screen_Mouse_Auto;
        }

        /// <summary>
        /// Static counter shared across instances, starting at zero.
        /// </summary>
        public static int DeferLaunch = 0;
        /// <summary>
        /// One shared generator for all GameBase code, rather than a new one per use.
        /// </summary>
        protected static readonly Random Random = new Random();
        /// <summary>
        /// File name read inside each SlotN folder when ProfileName loads saved profiles.
        /// </summary>
        public static readonly string PlayerInfo = "PlayerInfo.ini";

        /// <summary>
        /// Opens the named GUI level additively over the current one. For example "..\menu" becomes
        /// "menu.lvl" and then matches a level entry written as either "menu.lvl" or "..\menu.lvl".
        /// Returns false when either the current level or the target is missing from levels.
        /// </summary>
        private bool GoToGUI(string messageGUI)
        {
            if (!Game.EndsWith(messageGUI, ".lvl"))
                messageGUI += ".lvl";
            if (messageGUI.StartsWith(@"..\"))
                messageGUI = messageGUI.Substring(@"..\".Length);
            int CurrentLevelIndex = -1;
            int NewLevelIndex = -1;
            for (int i = 0; i < this.levels.Count; i++)
            {
                if (this.level == this.levels[i])
                    CurrentLevelIndex = i;
                if (messageGUI == this.levels[i] || @"..\" + messageGUI == this.levels[i])
                    NewLevelIndex = i;
                // Stops as soon as both indices are known, in either order; current at 4 and
                // target at 1 gives ChangeLevel(-3).
                if (CurrentLevelIndex != -1 && NewLevelIndex != -1)
                {
                    // LoadAdditiveTo is set only around this one call, so the GUI loads onto the
                    // current level and later level changes go back to normal loading.
                    LoadAdditiveTo = this.level;
                    ChangeLevel(NewLevelIndex - CurrentLevelIndex);
                    LoadAdditiveTo = null;
                    return true;
                }
            }
            return false;
        }

        private static int SortDecorationLayers(KeyValuePair<string, KeyValuePair<DecorativeTile, List<KeyValuePair<string, int[]>>>> lhs, KeyValuePair<string, KeyValuePair<DecorativeTile, List<KeyValuePair<string, int[]>>>> rhs)
        {
            // Ordinal comparison sorts layer names by character code, independent of culture.
            return string.CompareOrdinal(lhs.Key, rhs.Key);
        }

        /// <summary>
        /// Sorts in descending order, by the first element and then by the second on a tie. For
        /// {2,0} against {1,9}, 2.CompareTo(1) is 1, negated to -1, so {2,0} comes first.
        /// </summary>
        private static int SortDecorativeTiles(KeyValuePair<string, int[]> lhs, KeyValuePair<string, int[]> rhs)
        {
            int xOrderDiff = lhs.Value[0].CompareTo(rhs.Value[0]);
            return -(xOrderDiff == 0 ? lhs.Value[1].CompareTo(rhs.Value[1]) : xOrderDiff);
        }

        class ObjectsWrapper : GameObject
        {
            public class TypeClass : GameObject.TypeClass
            {

            }

            /// <summary>
            /// Hides the base Type; the as cast gives null when the base type object is not this
            /// nested TypeClass.
            /// </summary>
            new public TypeClass Type
            {
                get
                {
                    return base.Type as TypeClass;
                }
            }

            /// <summary>
            /// Marked Serialized; the list reference is readonly, so its contents are changed in
            /// place.
            /// </summary>
            [Serialized]
            public readonly List<object> Wrapped = new List<object>();

            protected ObjectsWrapper(Vector2 currentPosition, string contentFolder)
                : base(currentPosition, contentFolder)
            {

            }
        }

        class InsertProfileName : GUIFunction
        {
            public void OnControlCreated(XControl control, string arguments)
            {
                // CurrentProfile is converted to uint and then int to index Profiles; the control
                // gets the profile name as its only argument.
                control.Arguments = new object[] { ((GameBase)Instance).Profiles[(int)(uint)((GameBase)Instance).CurrentProfile].Name };
            }
        }

        class ProfileName : GUIFunction
        {
            /// <summary>
            /// Does nothing in the editor. On first use it loads profiles, restores the chosen one
            /// and schedules the new-profile dialog if none exist. Then it keeps the control's text
            /// showing the current profile name.
            /// </summary>
            public void OnControlCreated(XControl control, string arguments)
            {
                if (!((GameBase)Instance).editorLaunched)
                {
                    if (((GameBase)Instance).Profiles.Count == 0)
                    {
                        // Reads Slot0\PlayerInfo.ini, Slot1\PlayerInfo.ini and so on into fresh
                        // Profile objects. The loop stops at the first profile with no name, and
                        // any exception ends it through the empty catch, keeping the profiles read
                        // so far.
                        int i = 0;
                        try
                        {
                            while (true)
                            {
                                Profile profile = new Profile(null);
                                profile = (Profile)GameBase.LoadSettings(GameBase.OpenStorageStream("Slot" + i++ + "\\" + GameBase.PlayerInfo, FileMode.Open), profile);
                                if (string.IsNullOrEmpty(profile.Name))
                                    break;
                                ((GameBase)Instance).Profiles.Add(profile);
                            }
                        }
                        catch { }
                        if (((GameBase)Instance).Profiles.Count == 0)
                        {
                            // Declared as null first so the lambda can refer to itself when
                            // unsubscribing.
                            Action<GameTime> ShowNewProfileDialog = null;
                            // Runs at the end of the next draw rather than now, and removes itself
                            // first so the dialog is opened only once.
                            ShowNewProfileDialog = (GameTime gameTime) =>
                            {
                                ((GameBase)Instance).DrawEnds -= ShowNewProfileDialog;
                                string messageGUI;
                                // Nothing happens if there is no NewProfileDialog assignment or
                                // its level is not in the list.
                                if (((GameBase)Instance).Settings.Assignments.TryGetValue("NewProfileDialog", out messageGUI))
                                {
                                    if (!Game.EndsWith(messageGUI, ".lvl"))
                                        messageGUI += ".lvl";
                                    int CurrentLevelIndex = -1;
                                    int NewLevelIndex = -1;
                                    for (int j = 0; j < ((GameBase)Instance).levels.Count; j++)
                                    {
                                        if (((GameBase)Instance).level == ((GameBase)Instance).levels[j])
                                            CurrentLevelIndex = j;
                                        if (messageGUI == ((GameBase)Instance).levels[j] || @"..\" + messageGUI == ((GameBase)Instance).levels[j])
                                            NewLevelIndex = j;
                                        if (CurrentLevelIndex != -1 && NewLevelIndex != -1)
                                        {
                                            ((GameBase)Instance).LoadAdditiveTo = ((GameBase)Instance).level;
                                            ((GameBase)Instance).ChangeLevel(NewLevelIndex - CurrentLevelIndex);
                                            ((GameBase)Instance).LoadAdditiveTo = null;
                                            break;
                                        }
                                    }
                                }
                            };
                            ((GameBase)Instance).DrawEnds += ShowNewProfileDialog;
                        }
                        // A failure at any step here silently skips the rest of the block.
                        try
                        {
                            CurrentProfileWrapper _currentProfileWrapper = new CurrentProfileWrapper();
                            _currentProfileWrapper = (CurrentProfileWrapper)GameBase.LoadSettings(GameBase.OpenStorageStream("Settings.ini", FileMode.Open), _currentProfileWrapper);
                            ((GameBase)Instance).CurrentProfile = (CurrentProfileWrapper)Math.Min((uint)(((GameBase)Instance).Profiles.Count - 1), (uint)_currentProfileWrapper);
                            // Rebuilds the folder prefix from the chosen profile in the same
                            // SlotN\ form used when loading profiles above.
                            Slot = "Slot" + ((GameBase)Instance).CurrentProfile + "\\";
                            ((GameBase)Instance).UpdateAchievements();
                            // Only a nonzero profile fires the change callback at this point.
                            if ((uint)((GameBase)Instance).CurrentProfile > 0 && ((GameBase)Instance).onProfileChanged != null)
                                ((GameBase)Instance).onProfileChanged();
                        }
                        catch { }
                    }
                    // Captured by adjustText on its first run, so the control's original text
                    // stays the template even after Text is overwritten with the filled-in name.
                    string format = null;
                    Action adjustText = () =>
                    {
                        format = format ?? (String.IsNullOrEmpty(control.Text) ? "{0}" : control.Text);
                        // Uses an empty name when the current index is past the end of Profiles,
                        // as when no profile exists.
                        string text = string.Format(format, (long)(uint)((GameBase)Instance).CurrentProfile < ((GameBase)Instance).Profiles.Count ? ((GameBase)Instance).Profiles[(int)(uint)((GameBase)Instance).CurrentProfile].Name : "");
                        if (control.Text != text)
                            control.Text = text;
                    };
                    adjustText();
                    ((GameBase)Instance).OnProfileChanged += adjustText;
                    // Unsubscribes when the control is disposed, so profile changes stop updating
                    // it.
                    control.Disposed += (object sender, EventArgs e) =>
                    {
                        ((GameBase)Instance).OnProfileChanged -= adjustText;
                    };
                }
            }
        }

        public static class SDKs_Store
        {
            public static bool HasIAP(string productIdentifier, System.Collections.ObjectModel.ReadOnlyCollection<string> IAPs)
            {
                return true;
            }
        }

        /// <summary>
        /// Opens the PauseGUI level over the current one, but only outside the editor and when
        /// there is no menu or the menu is visible. Nothing happens without a PauseGUI assignment
        /// or a matching level.
        /// </summary>
        private void HandleMenu(Button which)
        {
            if (!editorLaunched && (menu == null || menu.Visible))
            {
                string messageGUI;
                if (Settings.Assignments.TryGetValue("PauseGUI", out messageGUI))
                {
                    if (!Game.EndsWith(messageGUI, ".lvl"))
                        messageGUI += ".lvl";
                    int CurrentLevelIndex = -1;
                    int NewLevelIndex = -1;
                    for (int i = 0; i < this.levels.Count; i++)
                    {
                        if (this.level == this.levels[i])
                            CurrentLevelIndex = i;
                        if (messageGUI == this.levels[i] || @"..\" + messageGUI == this.levels[i])
                            NewLevelIndex = i;
                        if (CurrentLevelIndex != -1 && NewLevelIndex != -1)
                        {
                            // The level name is saved and restored around ChangeLevel, so
                            // this.level still names the underlying level after the pause GUI
                            // loads on top of it.
                            string levelBackup = this.level;
                            LoadAdditiveTo = this.level;
                            // While simulating, the simulation, animation and sounds are stopped, and unPause is
                            // set so they can be resumed later.
                            if (Simulating)
                            {
                                Simulating = false;
                                SetAnimationSpeed(0);
                                unPause = true;
                                AudibleSortedSpriteBatch.Sounds.Pause = true;
                            }
                            ChangeLevel(NewLevelIndex - CurrentLevelIndex);
                            LoadAdditiveTo = null;
                            this.level = levelBackup;
                            break;
                        }
                    }
                }
            }
        }

        private void HandleDifficultySlider(Slider slider)
        {
            // Slider value times ten gives steps per second, with a floor of 0.1. For example 0.5
            // gives 5, and 0 gives 0.1 rather than stopping the simulation.
            SimulationStepsPerSecond = Math.Max(1 / 10f, 10 * slider.Value);
            // Animation follows the new rate only in the Start or Pause state; in any other state
            // it is set to 0.
            SetAnimationSpeed(GameState == GameStates.Start || GameState == GameStates.Pause ? SimulationStepsPerSecond : 0);
        }

        private static KeyValuePair<uint, uint>[] achievements = null;
        private static bool achievementCompleted = false;
    }
}
