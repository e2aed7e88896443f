/*
 * Sets up an abstract game's settings, sound volumes, sprite layers and level list, and resets
 * shared state between levels. The constructor loads the stored user settings, picks the language
 * folder and, given a "ProcessId<n>" argument, exits once that process has ended. LoadContent
 * finds the .lvl files, applies settings files in order (later ones override earlier ones), sizes
 * the sprite layers, then calls NewLevel and, unless DeferLaunch is 1, LoadLevel. NewLevel reloads
 * the level settings and disposes game objects, decorative tiles and particles, and it stops
 * sounds only when the game draw function is not active. On exit, the user settings are written
 * back only when their serialized text has changed.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace Game {
    public abstract partial class GameBase : Game {
        /// <summary>
        /// Layer indices: MAP is the game field layer, GUI and EDITORGUI take fixed 1440x1080 bases
        /// in LoadContent, and FADE holds the mouse cursor and the black cover sprite.
        /// </summary>
        protected const int MAP = 0;
        protected const int GUI = 998;
        /// <summary>
        /// EDITORGUI works out to 1021, one above the 1000–1020 range that LoadContent touches, so
        /// it stays a separate layer.
        /// </summary>
        protected const int EDITORGUI = GUI + 23;
        protected const int FADE = 2002;

        /// <summary>
        /// LoadContent sets this to DrawGame, and IsGame is true only while it still holds that
        /// method.
        /// </summary>
        protected Action<GameTime> drawFnc;

        #region Level Selection
        readonly bool editorLaunched;
        ReadOnlyCollection<string> levels;
        public string Level { get; private set; }
        /// <summary>
        /// Holds a path relative to the content root, or one prefixed with "..\\" for levels found
        /// in the parent folder; NewLevel clears it.
        /// </summary>
        protected string level = "";
        protected byte[] levelContent = new byte[0];
        protected byte[] levelSettingsContent = new byte[0];
        protected string levelDecorationContent = "";
        #endregion

        #region GameOptions
        public string Language;

        public static LevelSettingsValue LevelSettings { get; private set; }
        public readonly SettingsValue Settings;
        #endregion

        #region Volume Control
        float _musicVolume = 1f;

        /// <summary>
        /// Has no backing field: it reads and writes the shared sound volume and gives buttons the
        /// same value.
        /// </summary>
        private float SoundsVolume {
            get { return AudibleSortedSpriteBatch.Sounds.Volume; }
            set {
                var soundsVolume = value; AudibleSortedSpriteBatch.Sounds.Volume = soundsVolume;
                Button.Volume = soundsVolume;
            }
        }

        /// <summary>
        /// Applies only to currentSounds[0], the level song slot, and touches the playing instance
        /// only when the value actually changes.
        /// </summary>
        private float MusicVolume {
            get { return _musicVolume; }
            set {
                if (_musicVolume != value) {
                    _musicVolume = value;
                    if (currentSounds.Count > 0 && currentSounds[0].Value != null) currentSounds[0].Value.Volume = MusicVolume;
                }
            }
        }

        float _ambientVolume = 1f;

        /// <summary>
        /// Applies to every slot from index 1 on, which are the ambient sounds, skipping empty
        /// ones.
        /// </summary>
        private float AmbientVolume {
            get { return _ambientVolume; }
            set {
                if (_ambientVolume != value) {
                    _ambientVolume = value;
                    for (var i = 1; i < currentSounds.Count; i++) {
                        if (currentSounds[i].Value != null) currentSounds[i].Value.Volume = AmbientVolume;
                    }
                }
            }
        }
        #endregion

        #region new GUI
        /// <summary>
        /// Starts with one empty pair so index 0, the song slot, exists even before any sound
        /// plays; NewLevel restores this placeholder after clearing.
        /// </summary>
        private readonly List<KeyValuePair<string, SoundEffectInstance>> currentSounds = new List<KeyValuePair<string, SoundEffectInstance>>(new[] { new KeyValuePair<string, SoundEffectInstance>(null, null) });
        // currentSounds[0] is for the current level's song, the rest are for ambient sounds

        readonly List<SoundEffectInstance> notIsActivePaused = new List<SoundEffectInstance>();
        float notIsActivePausedVolume = float.NaN;

        private string EscapeToLevel = "";

        readonly string Progress = "Progress";

        Button restart, exit_level, menu;
        Slider speed;
        Button start;
        readonly List<Button> speedButtons = new List<Button>();
        double endLevelGUI = double.NaN;
        int endLevelGUIMouseButtons;
        float lastSpeedChange;

        List<string> IAPs = new List<string>();
        string CurrentIAP = "";

        Action<Button> EscapePressed;

        protected KeyboardState lastKeyState = default(KeyboardState);
        protected MouseState lastMouseState = default(MouseState);
        bool unPause;
        int lastScrollWheelValue;

        protected string tileContentFolder = "";
        private double timeout = double.NaN;
        /// <summary>The timed screen's duration as LoadGUI read it (negative), for a menu's restart.</summary>
        private double idleTimeout;

        private enum LoadModes { Default, Complex, AdHoc, Retry, Editor }
        private LoadModes LoadMode = LoadModes.Default;
        private string autoLoadSpotLevel = "";

        readonly List<string> levelsHistory = new List<string>();

        protected bool decorationEditor;
        private Func<IntPtr, bool[]> minimizedGet;
        private Action<IntPtr> minimizedSet;
        private Sprite black;

        public ActionRef<string, object[]> OnParametrizedText;
        public long BuildingTicks;
        private StaticBackgroundClass StaticBackground;
        protected string LoadAdditiveTo;
        private int LoadAdditiveCount;
        private Converter<Results, bool> GroupedLevelWon;
        private string autoloadOnce;
        private bool noFade;
        private Dictionary<string, string> lastConditionalDisplayParticles;
        public ActionRef<Control, string, ReadOnlyCollection<string>, Particle.Emitter, bool, ReadOnlyCollection<string>> OnControlCreated;
        private List<string> lastSolvedSpots;
        private string defaultGroupedLevelMenu;
        private uint DefaultSubScreen;
        public ActionRef<IDrawable, bool, bool> OnSubScreenVisibleChanged;
        private LinkedList<LinkedList<string>>.LinkedListNode<LinkedList<string>> currentWikiPage;
        private string wikiPagePreset;
        private LinkedList<string>.LinkedListNode<string> currentWikiPageSection;
        public GameObject FocusObject;
        public Zoom UseZoom;
        private string spotJustWon = "";
        private Vector2 parallaxPreset = new Vector2(float.NaN, float.NaN);
        public Vector4 FocusBorder = new Vector4(0f, 0f, float.PositiveInfinity, float.PositiveInfinity);
        private Results _result = Results.Won;
        #endregion

        #region StateMachine
        // While the game runs, GameState is Pause: the action the start button offers.
        private enum GameStates { Start, Intro, Adu, Select, Play, PauseMenu, EndLevel, Gameover, Pause, Resume }
        /// <summary>
        /// Starts in Start; see the note above for what Pause means while playing.
        /// </summary>
        private GameStates GameState = GameStates.Start;
        private int postIntro = -1;

        protected readonly List<Sprite> controls = new List<Sprite>();
        private readonly Dictionary<string, List<string>> lastMessages = new Dictionary<string, List<string>>();
        string postAutoloadOnce = "";
        #endregion

        #region Levels
        public event Action OnNewLevel;

        /// <summary>
        /// Starts with one null entry, so index 0 can be read before any default sound is set.
        /// </summary>
        readonly List<string> defaultSounds = new List<string>(new string[1]);
        readonly List<KeyValuePair<Button, string[][]>> generics = new List<KeyValuePair<Button, string[][]>>();
        readonly List<string> usedIcons = new List<string>();
        readonly Dictionary<Button, GroupsDescription.LevelState[]> buttonStates = new Dictionary<Button, GroupsDescription.LevelState[]>();
        readonly List<KeyValuePair<string, SoundEffectInstance>> silence = new List<KeyValuePair<string, SoundEffectInstance>>();
        readonly Dictionary<string, List<string>> soundsByLevel = new Dictionary<string, List<string>>();
        Button[] selectedButtons = new Button[2];

        protected Dictionary<Vector2, string> specificTileSets;
        Button replayBack;
        #endregion

        #region Profiles
        readonly List<Profile> Profiles = new List<Profile>();
        CurrentProfileWrapper CurrentProfile = 0u;
        /// <summary>
        /// Defaults to an empty delegate so it can be invoked without a null check.
        /// </summary>
        private Action<Profile> UpdateProfileCanvas = delegate {
        };
        #endregion

        public GameBase() : this(new string[0]) { }
        public GameBase(SettingsValue settings) : this(new string[0], settings) { }
        public GameBase(string[] args) : this(args, null) { }
        /// <summary>
        /// Loads Settings.ini from storage into a new UserSettingsValue, assigning UserSettings
        /// inside the argument list so that its IsFullScreen and WindowedSize are available to the
        /// next argument and to the chained constructor; editorLaunched is false on this path.
        /// </summary>
        public GameBase(string[] args, SettingsValue settings) : this(((UserSettingsValue)Game.LoadSettings(Game.OpenStorageStream("Settings.ini", FileMode.Open), UserSettings = new UserSettingsValue())).IsFullScreen, UserSettings.WindowedSize, false, args, settings) { }
        public GameBase(bool fullScreen, Vector2 windowedSize, bool editorLaunched, string[] args) : this(fullScreen, windowedSize, editorLaunched, args, null) { }
        /// <summary>
        /// Full screen is refused while a debugger is attached, even when requested.
        /// </summary>
        public GameBase(bool fullScreen, Vector2 windowedSize, bool editorLaunched, string[] args, SettingsValue settings) : base(fullScreen && !Debugger.IsAttached, windowedSize, args) {
            this.editorLaunched = editorLaunched;
            Settings = settings ?? new SettingsValue();
            // Constructors that skip the load above may leave UserSettings null, so a default one
            // is made here.
            UserSettings = UserSettings ?? new UserSettingsValue();
            LevelSettings = new LevelSettingsValue();
            // Builds a folder path such as "Languages\\de\\", using the user's language when set
            // and otherwise the current culture's two-letter code.
            Language = "Languages\\" + (!string.IsNullOrEmpty(UserSettings.Language) ? UserSettings.Language : CultureInfo.CurrentCulture.TwoLetterISOLanguageName) + "\\";

            InitializeSlotNOTNEWGUI();

            ContentLoadExcludeExtensions.Add("ptc");

            // Each "ProcessId<n>" argument is tried until one names a running process; unparsable
            // numbers and unknown ids throw and are ignored by the catch.
            if (args != null) {
                Action<GameTime> CheckForExit = null;
                foreach (var arg in args) {
                    if (!string.IsNullOrEmpty(arg) && arg.StartsWith("ProcessId")) {
                        try {
                            var wrapper = Process.GetProcessById(int.Parse(arg.Substring("ProcessId".Length)));
                            // The round trip rejects forms that parse to the same number:
                            // "ProcessId01234" parses to 1234, but "ProcessId1234" differs from
                            // it, so it is skipped.
                            if ("ProcessId" + wrapper.Id == arg && !wrapper.HasExited) {
                                // One exit check is shared by the draw and update hooks; it
                                // swallows exceptions thrown by Exit.
                                if (CheckForExit == null) CheckForExit = gameTime => {
                                    if (wrapper.HasExited) {
                                        try {
                                            Exit();
                                        } catch {
                                        }
                                    }
                                };
                                var lastDrawCheck = 0d;
                                // Polls on game time, at most every 0.25 s after draws and every
                                // 0.5 s after updates, rather than every frame.
                                DrawEnds += gameTime => {
                                    var time = gameTime.TotalGameTime.TotalSeconds;
                                    if (time - lastDrawCheck > 0.25) {
                                        lastDrawCheck = time;
                                        CheckForExit(gameTime);
                                    }
                                };
                                var lastUpdateCheck = 0d;
                                UpdateEnds += gameTime => {
                                    var time = gameTime.TotalGameTime.TotalSeconds;
                                    if (time - lastUpdateCheck > 0.5) {
                                        lastUpdateCheck = time;
                                        CheckForExit(gameTime);
                                    }
                                };
                                // Only the first valid process argument is watched.
                                break;
                            }
                        } catch {
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Built lazily on first read: the parent folder's Settings.ini is loaded and then the
        /// local one overrides it, and the result is serialized to bytes and cached in
        /// _defaultLevelSettingsContent.
        /// </summary>
        protected byte[] defaultLevelSettingsContent {
            get {
                if (_defaultLevelSettingsContent == null) {
                    var defaultLevelSettings = new LevelSettingsValue();
                    LoadSettings("..\\Settings.ini", defaultLevelSettings);
                    LoadSettings("Settings.ini", defaultLevelSettings);
                    using (var stream = new MemoryStream()) {
                        SaveSettings(stream, defaultLevelSettings);
                        _defaultLevelSettingsContent = new byte[stream.Length];
                        // GetBuffer can be longer than the data written, so only stream.Length
                        // bytes are copied.
                        Array.Copy(stream.GetBuffer(), _defaultLevelSettingsContent, _defaultLevelSettingsContent.Length);
                    }
                }
                return _defaultLevelSettingsContent;
            }
        }
        byte[] _defaultLevelSettingsContent;

        public bool IsGame { get { return drawFnc == DrawGame; } }

        protected override void OnExiting(object sender, EventArgs args) {
            // Settings are saved before the base class carries on with exiting.
            SaveSettingsIfChanged();
            base.OnExiting(sender, args);
        }

        void SaveSettingsIfChanged() {
            // Nothing is saved for an editor launch or while debugging.
            if (!editorLaunched && !Debugger.IsAttached) {
                // The window size is recorded only in windowed mode, so a full-screen viewport
                // never overwrites the windowed size.
                if (!UserSettings.IsFullScreen) {
                    UserSettings.WindowedSize = new Vector2(GraphicsDevice.Viewport.Width, GraphicsDevice.Viewport.Height);
                }
                var savedSettings1 = new UserSettingsValue();
                // The stored file is read back so the current values can be compared against it.
                LoadSettings(OpenStorageStream("Settings.ini", FileMode.Open), savedSettings1);

                MemoryStream memoryStream1 = null;
                WriteSettings(memoryStream1 = new MemoryStream(), savedSettings1);
                // Position, not the buffer length, bounds the text, since the buffer may hold
                // unused bytes.
                var content1 = Encoding.UTF8.GetString(memoryStream1.GetBuffer(), 0, (int)memoryStream1.Position);
                WriteSettings(memoryStream1 = new MemoryStream(), UserSettings);
                // The file is rewritten only when the serialized texts differ, so unchanged
                // settings leave it untouched.
                if (content1 != Encoding.UTF8.GetString(memoryStream1.GetBuffer(), 0, (int)memoryStream1.Position)) {
                    WriteSettings("Settings.ini", UserSettings);
                }
            }
        }

        protected override void LoadContent() {
            base.LoadContent();

            Window.Title = Localization.Translate("Game Title").Replace("_", " ");

            var levels = new List<string>();
            // Levels in the content root are preferred; the parent folder is searched only when
            // none are found there.
            foreach (var level in GetFiles("", "lvl")) {
                levels.Add(Content.RootDirectory + '\\' + level);
            }
            if (levels.Count == 0) {
                foreach (var level in GetFiles("..", "lvl")) {
                    // Substring(3) drops a leading "..\\" so both sources sort on bare names.
                    levels.Add(level.Substring(3));
                }
            }
            // Entries are compared without the content-root prefix, so levels from either source
            // order the same way, by ordinal comparison.
            levels.Sort((lhs, rhs) => {
                lhs = lhs.StartsWith(Content.RootDirectory + '\\') ? lhs.Substring((Content.RootDirectory + '\\').Length) : lhs;
                rhs = rhs.StartsWith(Content.RootDirectory + '\\') ? rhs.Substring((Content.RootDirectory + '\\').Length) : rhs;
                return string.CompareOrdinal(lhs, rhs);
            });
            // For a root named "Content", "Content\\A.lvl" becomes "A.lvl", while a parent-folder
            // entry "B.lvl" gets its prefix back as "..\\B.lvl".
            for (var i = 0; i < levels.Count; i++) {
                if (levels[i].StartsWith(Content.RootDirectory + '\\')) levels[i] = levels[i].Substring(Content.RootDirectory.Length + 1);
                else levels[i] = "..\\" + levels[i];
            }
            this.levels = levels.AsReadOnly();
            // The first sorted level is selected by default; with no levels, level stays empty.
            if (this.levels.Count > 0) level = this.levels[0];
            Sprite.DefaultFont = ContentLoad<SpriteFontWrapper>("DefaultFont");
            // Later files override earlier ones: the parent folder's general settings, then local
            // ones, then the platform settings in the same order.
            LoadSettings("..\\Settings.ini", Settings);
            LoadSettings("Settings.ini", Settings);
            LoadSettings("..\\PlatformSettings.ini", Settings);
            LoadSettings("PlatformSettings.ini", Settings);
            if (!Settings.WindowedAllowUserResizing) Window.AllowUserResizing = false;
            InitializeTextCharactersPerSecondNOTNEWGUI();

            try {
                // Expects four space-separated integers, such as "0 0 0 255"; any parse or index
                // error leaves BackgroundColor unchanged.
                var backgroundColorString = Settings.BackGroundColorRGBA.Split();
                var backgroundColor = new Color(int.Parse(backgroundColorString[0]), int.Parse(backgroundColorString[1]), int.Parse(backgroundColorString[2]), int.Parse(backgroundColorString[3]));
                BackgroundColor = backgroundColor;
            } catch { }

            // A zero BaseSize defaults to 4:3 at the viewport height: a height of 1080 gives
            // 4*1080/3 = 1440, so 1440x1080.
            if (Settings.BaseSize == Vector2.Zero) Settings.BaseSize = new Vector2(4 * GraphicsDevice.Viewport.Height / 3, GraphicsDevice.Viewport.Height);

            InitializeFractionalScalingNOTNEWGUI();
            PreloadContent = Settings.Preload;
            TextureSections.PixelScale = Settings.PixelScale;

            this.InitializeSmallPixelScaleNOTNEWGUI();
            Input.UseTouchPanel = Settings.TouchPanel;

            Sprite.EmptyTexture = ContentLoad<TextureSections>("Empty_0");

            if (editorLaunched) {
                // In the editor, editor-only decorative tiles are appended to any existing entry
                // with a space between them, or stand alone when the key is new.
                foreach (var pair in Settings.EditorAttachedDecorativeTiles) {
                    string value = null;
                    if (Settings.AttachedDecorativeTiles.TryGetValue(pair.Key, out value)) value += " ";
                    Settings.AttachedDecorativeTiles[pair.Key] = value + pair.Value;
                }
            }

            SoundsVolume = UserSettings.SoundsVolume;
            // Music and ambient volumes reach playing sounds only if they differ from the current
            // values, which start at 1.
            MusicVolume = UserSettings.MusicVolume;
            AmbientVolume = UserSettings.AmbientVolume;

            // The entries are copied out first because the dictionary is cleared and refilled,
            // which could not happen while it is being enumerated.
            var dSpeed = new Dictionary<string, float>();
            foreach (var pair in Settings.AnimationSpeedMultipliers) {
                dSpeed[pair.Key] = pair.Value;
            }
            Settings.AnimationSpeedMultipliers.Clear();
            foreach (var pair in dSpeed) {
                var fileName = pair.Key;
                // A "_Idle" suffix is stripped, so "Hero_Idle" and "Hero" share one key; if both
                // exist, the one enumerated later wins.
                if (Game.EndsWith(fileName, "_Idle")) fileName = fileName.Substring(0, fileName.Length - "_Idle".Length);
                Settings.AnimationSpeedMultipliers[fileName] = pair.Value;
            }
            var dTiles = new Dictionary<string, string>();
            foreach (var pair in Settings.AttachedDecorativeTiles) {
                dTiles[pair.Key] = pair.Value;
            }
            Settings.AttachedDecorativeTiles.Clear();
            foreach (var pair in dTiles) {
                var fileName = pair.Key;
                if (Game.EndsWith(fileName, "_Idle")) fileName = fileName.Substring(0, fileName.Length - "_Idle".Length);
                Settings.AttachedDecorativeTiles[fileName] = pair.Value;
            }
            SortedSpriteBatch.AnimationSpeedMultipliers = Settings.AnimationSpeedMultipliers;
            InternedSortedSpriteBatch.MaxDelayedDisposals = Settings.InternedSortedSpriteBatchMaxDelayedDisposals;
            InternedSortedSpriteBatch.DisposalsPerSecond = Settings.InternedSortedSpriteBatchDisposalsPerSecond;
            InternedSortedSpriteBatch.PreloadAmounts = Settings.InternedSortedSpriteBatchPreloadAmounts;
            AttachedDecorativeTilesAnchoringSortedSpriteBatch.AttachedDecorativeTiles = Settings.AttachedDecorativeTiles;

            InitializeDefaultTileSetNOTNEWGUI();

            try {
                // The enum name is parsed case-sensitively, and an unknown name keeps the current
                // sorting order.
                OrderedDrawableGameComponent.HorizontalSortingOrder = (OrderedDrawableGameComponent.HorizontalSortingOrderValue)Enum.Parse(typeof(OrderedDrawableGameComponent.HorizontalSortingOrderValue), Settings.SortedSpriteBatchHorizontalSortingOrder, false);
            } catch {
            }

            // Each value reads "spacing lineOffsetMultiplier" in invariant culture, such as "1.5
            // 0.9"; a font that fails to load or parse is skipped.
            foreach (var pair in Settings.FontSpacing) {
                try {
                    var sfw = ContentLoad<SpriteFontWrapper>(pair.Key);
                    var arg = pair.Value.Split();
                    sfw.Spacing = float.Parse(arg[0], NumberFormatInfo.InvariantInfo);
                    SettingsValue.FontSpacingInfo.LineOffsetMultipliers[sfw] = float.Parse(arg[1], NumberFormatInfo.InvariantInfo);
                } catch {
                }
            }

            // The larger field dimension sets the scale: a 20x15 field gives size 20, a base of
            // BaseSize/20 and a scale of 20, so base times scale equals BaseSize again.
            var size = Math.Max(Settings.FieldSize.X, Settings.FieldSize.Y);

            Sprite.Layers[0].Viewport.ClipRectangle = new Rectangle(0, 0, (int)(Settings.ClippingSize.X), (int)(Settings.ClippingSize.Y));
            // A zero FieldSize would divide by zero here, so the map layer keeps its base in that
            // case.
            if (size != 0f) {
                Sprite.Layers[0].Base.Width = Settings.BaseSize.X / size;
                Sprite.Layers[0].Base.Height = Settings.BaseSize.Y / size;
                Sprite.Layers[0].Base.Scale = new Vector2(size, size);
            } 

            Sprite.Layers[EDITORGUI].Base.Width = Sprite.Layers[GUI].Base.Width = 1440;
            Sprite.Layers[EDITORGUI].Base.Height = Sprite.Layers[GUI].Base.Height = 1080;
            drawFnc = DrawGame;

            // The reads exist only for what the indexer does for layers -10..10 and 1000..1020, so
            // the loop over Sprite.Layers below includes them.
            for (var layer = -10; layer <= 10; layer++) {
                var _ = Sprite.Layers[layer];
                _ = Sprite.Layers[layer + 1010];
            }

            // Derived classes run here, before FADE is touched and before the loop below gives the
            // layers their clip rectangles and bases.
            OnPostLoadContent();

            {
                var _ = Sprite.Layers[FADE];
            }
            // Every layer except EDITORGUI takes the map's clip rectangle; in the editor the GUI
            // layer keeps its own.
            foreach (var layer in Sprite.Layers) {
                if (layer != Sprite.Layers[EDITORGUI]) {
                    if (!editorLaunched || layer != Sprite.Layers[GUI]) layer.Viewport.ClipRectangle = Sprite.Layers[0].Viewport.ClipRectangle;
                    // Other layers, FADE included, either copy the map layer's base and scale or
                    // use BaseSize at scale 1, depending on DecorationLayersUseGameScale.
                    if (layer != Sprite.Layers[0] && layer != Sprite.Layers[GUI] && layer != Sprite.Layers[EDITORGUI]) {
                        if (Settings.DecorationLayersUseGameScale) {
                            layer.Base.Width = Sprite.Layers[0].Base.Width;
                            layer.Base.Height = Sprite.Layers[0].Base.Height;
                            layer.Base.Scale = Sprite.Layers[0].Base.Scale;
                        } else {
                            layer.Base.Width = Settings.BaseSize.X;
                            layer.Base.Height = Settings.BaseSize.Y;
                            layer.Base.Scale = Vector2.One;
                        }
                    }
                }
            }
            // The layer above the GUI, where a GUI tile's texts are drawn (MultilineTextDisplay.
            // DrawText), takes the GUI's base.
            Sprite.Layers[GUI + 1].Base.Width = Sprite.Layers[GUI].Base.Width;
            // This must follow the loop above, which has just given this layer a non-GUI base.
            Sprite.Layers[GUI + 1].Base.Height = Sprite.Layers[GUI].Base.Height;

            UseCustomMouseCursor = UserSettings.UseCustomMouseCursor;
            string wrapper = null;
            // The named emitter becomes the cursor only if it has a nonzero size; otherwise it is
            // disposed and the current cursor stays.
            if (Settings.Assignments.TryGetValue("DefaultMouseCursor", out wrapper) && !string.IsNullOrEmpty(wrapper)) {
                var emitter = new Particle.Emitter(wrapper);
                if (emitter.Width != 0 && emitter.Height != 0) {
                    emitter.Layer = FADE;
                    MouseCursor = emitter;
                } else {
                    emitter.Dispose();
                }
            }

            // NewLevel empties level, so the selection made above is saved and restored around it.
            var currentLevel = this.level;
            NewLevel();
            this.level = currentLevel;

            // In play mode, a black sprite on the FADE layer is sized to cover the whole screen.
            if (levels.Count > 0 && !editorLaunched) {
                var ZCamera = new Sprite(ContentLoad<TextureSections>("Black"));
                ZCamera.Layer = FADE;
                var origin = 0.5f * new Vector2(Sprite.Layers[ZCamera.Layer].Base.Width, Sprite.Layers[ZCamera.Layer].Base.Height);
                // The screen corners are mapped into layer coordinates relative to the layer
                // centre, and the scale is that extent divided by the texture size, times the
                // layer's isometric diagonal.
                var MinClip = Vector2.Transform(Vector2.Zero, Sprite.Layers[ZCamera.Layer].FromViewport);
                MinClip -= origin;
                var MaxClip = Vector2.Transform(new Vector2(GraphicsDevice.Viewport.Width, GraphicsDevice.Viewport.Height), Sprite.Layers[ZCamera.Layer].FromViewport);
                MaxClip -= origin;

                ZCamera.Scale = new Vector2(Sprite.Layers[ZCamera.Layer].Viewport.IsometricTranslation.X.X, Sprite.Layers[ZCamera.Layer].Viewport.IsometricTranslation.Y.Y) * ((MaxClip - MinClip) / new Vector2(ZCamera.Width, ZCamera.Height));

                // The cover lives until this emitter is disposed.
                new Particle.Emitter("").Disposed += delegate {
                    ZCamera.Dispose();
                };
            }

            // DeferLaunch set to 1 leaves the first LoadLevel call to other code.
            if (DeferLaunch != 1) LoadLevel();

            InitializeIAPsNOTNEWGUI();
        }

        protected virtual void OnPostLoadContent() {
        }

        protected void NewLevel() {
            // Level settings are rebuilt from the parent folder's Settings.ini and then the local
            // one, so nothing carries over from the previous level.
            LevelSettings = new LevelSettingsValue();
            LoadSettings("..\\Settings.ini", LevelSettings);
            LoadSettings("Settings.ini", LevelSettings);
            Particle.DisposeAll();
            // For non-GUI and non-FADE layers, the isometric axes are normalized by the larger
            // field side: a 20x15 field gives X (1, 0) and Y (0, 0.75).
            var size = Math.Max(Settings.FieldSize.X, Settings.FieldSize.Y);
            if (size != 0f) {
                foreach (var layer in Sprite.Layers) {
                    if (layer.Index != GUI && layer.Index != EDITORGUI && layer.Index != FADE) {
                        layer.Viewport.IsometricTranslation.X = new Vector2(Settings.FieldSize.X / size, 0f);
                        layer.Viewport.IsometricTranslation.Y = new Vector2(0f, Settings.FieldSize.Y / size);
                    }
                }
            }
            NewLevel0NOTNEWGUI();
            // Simulation is reset to one step per second and held stopped until the end of this
            // method.
            SimulationStepsPerSecond = 1f;
            Simulating = false;
            ResetSimulationTime();
            NewLevel1NOTNEWGUI();
            // The loop always disposes the first entry, so it ends only if Dispose removes each
            // object from the collection.
            while (GameObject.GameObjects.Count > 0) {
                ((ReadOnlyCollection<GameObject>)GameObject.GameObjects)[0].Dispose();
            }
            while (DecorativeTile.DecorativeTiles.Count > 0) {
                DecorativeTile.DecorativeTiles[0].Dispose();
            }
            // The editor drops cached particle definitions so edited particle files are read
            // again.
            if (editorLaunched) Particle.ClearParsedParticleSystemDefinitions();
            new Particle.Emitter("").Dispose();
            NewLevel2NOTNEWGUI();
            level = "";
            // During play, the song and ambient sounds carry on into the next level; otherwise
            // every instance is stopped and disposed.
            if (!IsGame) {
                foreach (var sound in currentSounds) {
                    if (sound.Value != null) {
                        sound.Value.Stop();
                        sound.Value.Dispose();
                    }
                }
                currentSounds.Clear();
                // The empty song slot is put back so index 0 exists again, as the volume setters
                // expect.
                currentSounds.Add(new KeyValuePair<string, SoundEffectInstance>(null, null));
            }
            AudibleSortedSpriteBatch.Sounds.Pause = false;
            TextureSections.LockGeneration++;
            NewLevel3NOTNEWGUI();
            // Subscribers run before simulation restarts.
            if (OnNewLevel != null) OnNewLevel();
            Simulating = true;
        }
    }
}
